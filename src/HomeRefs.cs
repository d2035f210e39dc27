using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroLin
{
    /// <summary>
    /// What it takes to sail one of the houses you live in.
    ///
    /// A centre is kept for each house, in real world units, so her place is found again whatever the floating origin has done since.
    /// Which colliders count as her floor is worked out once each and kept.
    /// </summary>
    internal class HomeRefs : BoatRefs
    {
        internal SaveableObject Save;       // her save slot
        internal PurchasableBoat Sale;      // the purchase point she carries
        private readonly Dictionary<int, bool> _counts = new Dictionary<int, bool>();

        /// <summary>
        /// One house per save scene index, built on first request.
        /// </summary>
        private static readonly Dictionary<int, HomeRefs> Homes = new Dictionary<int, HomeRefs>();
        private static readonly Dictionary<int, Vector2> Centres = new Dictionary<int, Vector2>();   // centre per house place, world units
        internal static float Radius
        {   // read on use; 20 m until the settings exist, else the setting kept between 8 and 35 m
            get { GalroLinPlugin p = GalroLinPlugin.Instance; return (p != null && p.HomeRadius != null) ? Mathf.Clamp(p.HomeRadius.Value, 8f, 35f) : 20f; }
        }
        internal const string SaveKey = "GalroLin.homes";

        /// <summary>
        /// The purchased house the player is in now, or null when there is no house, it is not
        /// bought or it has no save slot.
        /// </summary>
        internal static HomeRefs Here()
        {
            Collider house = GameState.currentHouse;
            if (house == null) return null;
            PurchasableBoat sale = house.GetComponent<PurchasableBoat>();
            if (sale == null) sale = house.GetComponentInParent<PurchasableBoat>();
            if (sale == null || !sale.isHouse || !sale.isPurchased()) return null;
            SaveableObject save = sale.GetComponent<SaveableObject>();
            if (save == null) return null;
            // A centre already known, whether loaded from the save or from an earlier visit, is
            // never replaced.
            if (!Centres.ContainsKey(save.sceneIndex) && FloatingOriginManager.instance != null)
            {   // first visit: remember exactly which place was marked out
                // Kept in real coordinates (x and z only), so that later origin shifts do not move
                // it.
                Vector3 c = FloatingOriginManager.instance.ShiftingPosToRealPos(house.bounds.center);
                Centres[save.sceneIndex] = new Vector2(c.x, c.z);
            }
            return For(save);
        }

        /// <summary>Its house if it is one of the ones you live in.</summary>
        internal static HomeRefs For(SaveableObject so)
        {
            if (so == null) return null;
            PurchasableBoat sale = so.GetComponent<PurchasableBoat>();
            if (sale == null || !sale.isHouse) return null;
            HomeRefs home;
            // A destroyed shell compares equal to null, so after Forget or an unload a new one is
            // built.
            if (Homes.TryGetValue(so.sceneIndex, out home) && home != null && home.walkCol != null) return home;
            if (Refs.shiftingWorld == null || FloatingOriginManager.instance == null) return null;   // no game to put it in yet
            Vector2 c;
            if (!Centres.TryGetValue(so.sceneIndex, out c))   // never boarded: take the object's own position
            { Vector3 r = FloatingOriginManager.instance.ShiftingPosToRealPos(so.transform.position); c = new Vector2(r.x, r.z); }
            GameObject go = new GameObject("GalroLin home " + so.sceneIndex.ToString(CultureInfo.InvariantCulture));
            go.transform.SetParent(Refs.shiftingWorld, false);
            // The shell stands at height 0 over the centre.
            go.transform.position = FloatingOriginManager.instance.RealPosToShiftingPos(new Vector3(c.x, 0f, c.y));
            go.transform.rotation = Quaternion.identity;
            GameObject anchor = new GameObject("home");   // inactive, so the base game's life never runs on the shell
            anchor.SetActive(false); anchor.transform.SetParent(go.transform, false);
            home = anchor.AddComponent<HomeRefs>();
            home.Save = so;
            home.Sale = sale;
            home.walkCol = go.transform;        // the shell stands in for both
            home.boatModel = go.transform;
            home.masts = new Mast[0];           // no sails of her own
            Homes[so.sceneIndex] = home;
            GalroLinPlugin.Log.LogInfo("GalroLin: home number " + so.sceneIndex.ToString(CultureInfo.InvariantCulture)
                + " is marked out, " + Radius.ToString("F0") + " m round (" + c.x.ToString("F1", CultureInfo.InvariantCulture) + ", "
                + c.y.ToString("F1", CultureInfo.InvariantCulture) + ").");
            return home;
        }

        /// <summary>What counts as standing on her: a solid, unmoving collider that is not the player, an item or part of a walking copy,
        /// and that the player can collide with. Each answer is kept.</summary>
        internal bool Counts(Collider c)
        {
            // Triggers never count and are not cached.
            if (c == null || c.isTrigger) return false;
            // Answers are kept for good, so a later change of layer or rigidbody on that collider
            // is not seen.
            int id = c.GetInstanceID(); bool yes;
            if (_counts.TryGetValue(id, out yes)) return yes;
            // Any attached rigidbody rules a collider out, kinematic or not.
            yes = c.attachedRigidbody == null && c != Refs.charController
                && (Refs.charController == null || !c.transform.IsChildOf(Refs.charController.transform))
                && c.GetComponentInParent<ShipItem>() == null    // an item lying on her is an item, not the deck
                && !OnAWalkCopy(c.transform)                     // nor a walking copy
                && (Refs.charController == null || !Physics.GetIgnoreLayerCollision(c.gameObject.layer, Refs.charController.gameObject.layer));
            _counts[id] = yes;
            return yes;
        }

        /// <summary>Part of a boat's walking copy: they all carry the same tag.</summary>
        private static bool OnAWalkCopy(Transform t)
        {
            for (; t != null; t = t.parent)
            { if (t.CompareTag("WalkColBoat")) return true; }
            return false;
        }

        /// <summary>Every house and where she is marked out, for her save slot.</summary>
        internal static string SaveString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, Vector2> kv in Centres)
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(kv.Value.x.ToString("0.###", CultureInfo.InvariantCulture)).Append(':')
                  .Append(kv.Value.y.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }
        /// <summary>
        /// Entries without three parts, or that do not parse, are skipped, including the empty one
        /// after the last ';'. The last entry for an index wins, and centres already held are kept
        /// unless overwritten.
        /// </summary>
        internal static void Load(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string one in s.Split(';'))
            {
                string[] p = one.Split(':'); int i; float x, y;
                if (p.Length == 3 && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    Centres[i] = new Vector2(x, y);
            }
        }

        /// <summary>Clears every marked-out place away.</summary>
        internal static void Forget()
        {
            // The anchor is a child of the shell, so destroying the shell removes both.
            foreach (HomeRefs h in Homes.Values)
                if (h != null && h.walkCol != null) UnityEngine.Object.Destroy(h.walkCol.gameObject);
            Homes.Clear(); Centres.Clear();
        }
    }
}
