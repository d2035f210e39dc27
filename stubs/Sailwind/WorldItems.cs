// Stand-in for the game's items (host side): the food, the bowl and the crate that lie on a deck or come to your hand.
using System;
using UnityEngine;

namespace StandIn
{
    public static partial class World
    {
        /// <summary>An item of yours, a plain box of that size where it lies.</summary>
        internal static T Item<T>(string name, Transform parent, Vector3 at, float size) where T : ShipItem
        {
            T item = Shown(parent, name, at, Vector3.one * size).AddComponent<T>();
            item.sold = true;
            item.lookText = name;
            return item;
        }

        /// <summary>A food that spoils with game time: meat, fish, bread, cheese.</summary>
        internal static ShipItemFood Food(string name, Transform parent, Vector3 at)
        {
            ShipItemFood food = Item<ShipItemFood>(name, parent, at, 0.16f);
            food.energy = 20f;   // the same worth for each, so that meat fills more for it
            food.bites = 3;
            food.needsCooking = name.Contains("salmon");
            food.amount = 1f;
            food.gameObject.AddComponent<FoodState>();
            return food;
        }

        /// <summary>
        /// A new item as the game makes one: "salted pork", "bread", "cheese", "bowl of stew", "salmon" or "crate",
        /// with any of the words unpaid (not sold to you), cargo (promised to a mission), spoiled, raw (wants cooking).
        /// </summary>
        internal static ShipItem MakeItem(string name, Transform parent, Vector3 at, string[] words)
        {
            ShipItem item;
            if (name == "crate")
            {
                item = Item<ShipItemCrate>(name, parent, at, 0.5f);
            }
            else if (name == "bowl of stew")
            {
                item = Item<ShipItem>(name, parent, at, 0.2f);
                item.health = 2f;
                BowlItem bowl = item.gameObject.AddComponent<BowlItem>();
                bowl.foodPerUnit = 12f;
                bowl.protPerUnit = 3f;
            }
            else if (name == "salted pork" || name == "bread" || name == "cheese" || name == "salmon")
            {
                item = Food(name, parent, at);
            }
            else
            {
                throw new ArgumentException("no such item: " + name + " (salted pork, bread, cheese, bowl of stew, salmon, crate)");
            }
            foreach (string word in words)
            {
                switch (word)
                {
                    case "unpaid":
                        item.sold = false;
                        break;
                    case "cargo":
                        item.gameObject.AddComponent<Good>().missionIndex = 1;
                        break;
                    case "spoiled":
                        FoodState state = item.GetComponent<FoodState>();
                        if (state != null) state.spoiled = 1f;
                        BowlItem dish = item.GetComponent<BowlItem>();
                        if (dish != null) dish.spoil = 1f;
                        break;
                    case "raw":
                        ShipItemFood food = item as ShipItemFood;
                        if (food != null)
                        {
                            food.needsCooking = true;
                            food.amount = 0f;
                        }
                        break;
                    default:
                        throw new ArgumentException("no such word for an item: " + word + " (unpaid, cargo, spoiled, raw)");
                }
            }
            return item;
        }
    }
}
