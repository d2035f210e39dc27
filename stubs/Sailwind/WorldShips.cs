// Stand-in for the game's ships (host side): each ship of plain boxes, her model (seen) and the walking copy of her deck colliders (stood on).
using UnityEngine;

namespace StandIn
{
    public static partial class World
    {
        // The deck-map grid of the plugin (DeckMap.Cell 0.2) reads columns at odd tenths of a metre in a ship's own space:
        // every wall and rail face here is at an even tenth or between, so no column reads the top of a rail.

        /// <summary>A ship: the root carries BoatRefs, Rigidbody, BoatDamage, PurchasableBoat and SaveableObject; under it
        /// her model and her walk copy, in the same frame (the walk copy goes where she goes).</summary>
        private static BoatRefs Ship(string name, Vector3 at, float heading, int saveNumber, bool yours)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(Refs.shiftingWorld, false);
            root.transform.position = at;
            root.transform.rotation = Quaternion.Euler(0f, heading, 0f);
            BoatRefs refs = root.AddComponent<BoatRefs>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<BoatDamage>();
            root.AddComponent<PurchasableBoat>().purchased = yours;
            root.AddComponent<SaveableObject>().sceneIndex = saveNumber;
            GameObject model = new GameObject(name + " model");
            model.transform.SetParent(root.transform, false);
            GameObject walk = new GameObject("WALK " + name);
            walk.tag = "WalkColBoat";
            walk.transform.SetParent(root.transform, false);
            refs.boatModel = model.transform;
            refs.walkCol = walk.transform;
            return refs;
        }

        /// <summary>One part, from corner to corner: a box in her model and the same box in her walk copy.</summary>
        private static GameObject Part(BoatRefs ship, string name, Vector3 min, Vector3 max, bool walk = true, bool seen = true)
        {
            if (walk)
            {
                GameObject solid = new GameObject(name);
                solid.transform.SetParent(ship.walkCol, false);
                solid.transform.localPosition = (min + max) * 0.5f;
                solid.AddComponent<BoxCollider>().size = max - min;
            }
            return seen ? Shown(ship.boatModel, name, (min + max) * 0.5f, max - min) : null;
        }

        /// <summary>A box that is only seen: a cube's mesh and renderer, no collider.</summary>
        internal static GameObject Shown(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(box.GetComponent<BoxCollider>());
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = centre;
            box.transform.localScale = size;
            return box;
        }

        /// <summary>A trigger box of the model that a button sits on (a bed, a hatch).</summary>
        private static T Button<T>(BoatRefs ship, string name, Vector3 min, Vector3 max) where T : GoPointerButton
        {
            GameObject box = Shown(ship.boatModel, name, (min + max) * 0.5f, max - min);
            box.AddComponent<BoxCollider>().isTrigger = true;
            return box.AddComponent<T>();
        }

        /// <summary>A mast (and its yard, if it has one), stepped on the deck at that place.</summary>
        private static Mast MastAt(BoatRefs ship, string name, float x, float z, float half, float top)
        {
            return Part(ship, name, new Vector3(x - half, 1f, z - half), new Vector3(x + half, top, z + half)).AddComponent<Mast>();
        }

        /// <summary>A hull of beam 2w and length 2l, her deck 1 m over the water, with rails round it 0.9 m high and 6 cm thick.</summary>
        private static void Hull(BoatRefs ship, float w, float l, float aft)
        {
            float wi = w - 0.06f, li = l - 0.06f;
            Part(ship, "hull", new Vector3(-w, -0.8f, -l), new Vector3(w, 0.8f, l), walk: false);
            Part(ship, "port rail", new Vector3(-w, 1f, aft), new Vector3(-wi, 1.9f, li));
            Part(ship, "starboard rail", new Vector3(wi, 1f, aft), new Vector3(w, 1.9f, li));
            Part(ship, "bow rail", new Vector3(-w, 1f, li), new Vector3(w, 1.9f, l));
            Part(ship, "bowsprit", new Vector3(-0.08f, 1.55f, l), new Vector3(0.08f, 1.7f, l + 2.1f));
        }

        /// <summary>
        /// The Sloop, 2.96 by 11.76 m, her main deck 1.0 m up (ship-local y). Aft, from z -1.95, the quarterdeck at 2.2 m
        /// over a cabin (floor 1.0, ceiling 2.0) with a bed in it; its door is in the cabin's front wall at x -1.2 to -0.2.
        /// A stair of five rises of 0.24 m climbs aft to the quarterdeck at x 0.44 to 1.42: treads at 1.24, 1.48, 1.72 and
        /// 1.96 m over z -1.15 to -1.95, each 0.2 m deep. Each tread's column sits 5 cm short of the next riser, so the
        /// deck map reads the treads as too tight to stand on and takes them as a flight. Masts at z 0.6 (with a square
        /// yard at 7.5 m) and z 3.8, the hatch at z 2.2, a crate and salted pork on deck forward of it.
        /// </summary>
        private static BoatRefs BuildSloop(Vector3 at, float heading)
        {
            BoatRefs s = Ship("Sloop", at, heading, 10, true);
            const float w = 1.48f, wi = 1.42f, l = 5.88f, li = 5.82f, front = -1.95f;
            Hull(s, w, l, front);
            // The deck, cut round the stair's foot so that no deck lies inside a step.
            Part(s, "deck", new Vector3(-w, 0.8f, -1.15f), new Vector3(w, 1f, l));
            Part(s, "cabin floor", new Vector3(-w, 0.8f, -l), new Vector3(w, 1f, front));
            Part(s, "deck by the stair", new Vector3(-w, 0.8f, front), new Vector3(0.44f, 1f, -1.15f));
            for (int k = 1; k <= 4; k++)
            {
                float riser = -1.15f - 0.2f * (k - 1);
                Part(s, "step " + k, new Vector3(0.44f, 0.8f, riser - 0.2f), new Vector3(wi, 1f + 0.24f * k, riser));
            }
            // The quarterdeck and the cabin under it.
            Part(s, "quarterdeck", new Vector3(-w, 2f, -l), new Vector3(w, 2.2f, front));
            Part(s, "cabin wall", new Vector3(-w, 1f, -2.05f), new Vector3(-1.2f, 2f, front));
            Part(s, "cabin wall", new Vector3(-0.2f, 1f, -2.05f), new Vector3(w, 2f, front));
            Part(s, "cabin side", new Vector3(-w, 1f, -l), new Vector3(-wi, 2f, front));
            Part(s, "cabin side", new Vector3(wi, 1f, -l), new Vector3(w, 2f, front));
            Part(s, "cabin stern", new Vector3(-wi, 1f, -l), new Vector3(wi, 2f, -li));
            Part(s, "quarterdeck rail", new Vector3(-w, 2.2f, -l), new Vector3(-wi, 3f, front));
            Part(s, "quarterdeck rail", new Vector3(wi, 2.2f, -l), new Vector3(w, 3f, front));
            Part(s, "quarterdeck rail", new Vector3(-wi, 2.2f, -l), new Vector3(wi, 3f, -li));
            Part(s, "quarterdeck rail", new Vector3(-wi, 2.2f, -2.08f), new Vector3(0.16f, 3f, -1.96f));
            Part(s, "bunk", new Vector3(-wi, 1f, -li), new Vector3(-0.4f, 1.5f, -3.8f), seen: false);
            Button<GPButtonBed>(s, "bed", new Vector3(-wi, 1f, -li), new Vector3(-0.4f, 1.5f, -3.8f)).lookText = "sleep";
            Button<GPButtonTrapdoor>(s, "hatch", new Vector3(-0.4f, 1f, 1.8f), new Vector3(0.4f, 1.04f, 2.6f)).lookText = "open hatch";
            Mast main = MastAt(s, "main mast", 0f, 0.6f, 0.12f, 11f);
            Part(s, "main yard", new Vector3(-2.4f, 7.42f, 0.52f), new Vector3(2.4f, 7.58f, 0.68f));
            s.masts = new[] { main, MastAt(s, "foremast", 0f, 3.8f, 0.11f, 8f) };
            Item<ShipItemCrate>("crate", s.boatModel, new Vector3(-0.8f, 1.25f, 2.9f), 0.5f);
            Food("salted pork", s.boatModel, new Vector3(0.8f, 1.08f, 2.9f));
            return s;
        }

        /// <summary>The Ketch, yours too: 2.56 by 8.96 m, one flush deck 1.0 m up, a main mast and a mizzen.</summary>
        private static BoatRefs BuildKetch(Vector3 at, float heading)
        {
            BoatRefs k = FlushDecked("Ketch", at, heading, 11, true, 1.28f, 4.48f);
            k.masts = new[] { MastAt(k, "main mast", 0f, 0.6f, 0.12f, 9f), MastAt(k, "mizzen", 0f, -2.8f, 0.11f, 7f) };
            return k;
        }

        /// <summary>The Trader, not yours: 3.76 by 15.76 m, one flush deck, one mast.</summary>
        private static BoatRefs BuildTrader(Vector3 at, float heading)
        {
            BoatRefs t = FlushDecked("Trader", at, heading, 12, false, 1.88f, 7.88f);
            t.masts = new[] { MastAt(t, "main mast", 0f, 0.6f, 0.12f, 12f) };
            return t;
        }

        /// <summary>A hull of half beam w and half length l with one flush deck 1.0 m up and a stern rail.</summary>
        private static BoatRefs FlushDecked(string name, Vector3 at, float heading, int save, bool yours, float w, float l)
        {
            BoatRefs ship = Ship(name, at, heading, save, yours);
            Hull(ship, w, l, -l + 0.06f);
            Part(ship, "deck", new Vector3(-w, 0.8f, -l), new Vector3(w, 1f, l));
            Part(ship, "stern rail", new Vector3(-w, 1f, -l), new Vector3(w, 1.9f, -l + 0.06f));
            return ship;
        }
    }
}
