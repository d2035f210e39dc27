// Stand-in for Dangerous Waters' Plunder: boarders carry off items aboard your ship and a share of your coin.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DangerousWaters
{
    public static class Plunder
    {
        public const int ItemsTaken = 2;
        public const int CoinPercent = 20;
        private const int Crowns = 2;

        /// <summary>The host's "plunder": the boarders take their plunder, shown as a notification; returns its text.</summary>
        public static string Board()
        {
            string text = TakePlunder();
            if (NotificationUi.instance != null)
            {
                NotificationUi.instance.ShowNotification(text);
            }
            return text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TakePlunder()
        {
            List<string> items = TakeCargo(ItemsTaken);
            int coin = TakeGold(CoinPercent);
            string taken = items.Count == 0 ? "nothing from the hold" : string.Join(", ", items.ToArray());
            string text = "Pirates boarded you and took " + taken + " and " + coin.ToString() + " " + PlayerGold.GetCurrencyName(Crowns) + ".";
            if (DangerousWatersPlugin.Log != null)
            {
                DangerousWatersPlugin.Log.LogInfo(text);
            }
            return text;
        }

        /// <summary>Takes up to atMost items lying aboard the ship you are on (not the one in your hand); returns their names.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> TakeCargo(int atMost)
        {
            List<string> names = new List<string>();
            BoatRefs boat = BoatOf(GameState.currentBoat);
            if (boat == null)
            {
                return names;
            }
            foreach (ShipItem item in Object.FindObjectsOfType<ShipItem>())
            {
                if (names.Count >= atMost)
                {
                    break;
                }
                if (item == null || item.held != null || item.currentActualBoat == null || BoatOf(item.currentActualBoat) != boat)
                {
                    continue;
                }
                names.Add("the " + item.name);
                item.DestroyItem();
            }
            return names;
        }

        /// <summary>Takes this percent of your crowns; returns how many.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TakeGold(int percent)
        {
            int held = PlayerGold.currency[Crowns];
            int amount = held * System.Math.Max(0, System.Math.Min(100, percent)) / 100;
            PlayerGold.currency[Crowns] = held - amount;
            return amount;
        }

        private static BoatRefs BoatOf(Transform t)
        {
            if (t == null)
            {
                return null;
            }
            BoatRefs boat = t.GetComponentInParent<BoatRefs>();
            return boat != null ? boat : t.GetComponentInChildren<BoatRefs>(true);
        }
    }
}
