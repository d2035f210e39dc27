// Stand-in for the player at the game (host side): where he stands, and the verbs the example and the tests play with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// The player's place: aboard a ship (feet in her walk copy's space, which is her model's), or ashore on an island
    /// (feet in the island's own space, which is its scenery's). Positions given to and printed by the verbs are in
    /// that space: "ship-local" or "island-local".
    /// </summary>
    public static class Player
    {
        private const float Frame = 1f / 30f;
        private const float BodyOverFeet = 0.9f;

        private static Transform _frame;      // what he stands on: a walk copy or an island
        private static Vector3 _feet;         // in its space
        private static float _yaw;            // his heading in its space, degrees

        /// <summary>The ship he is aboard, or null.</summary>
        public static BoatRefs Aboard
        {
            get { return BoatOf(GameState.currentBoat); }
        }

        /// <summary>His feet, in the space of what he stands on.</summary>
        public static Vector3 Feet
        {
            get { return _feet; }
        }

        /// <summary>Runs one line (a verb and its words; # starts a comment) and returns what it prints.</summary>
        public static string Do(string line)
        {
            int hash = line.IndexOf('#');
            string said = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (said.Length == 0)
            {
                return "";
            }
            int space = said.IndexOf(' ');
            string verb = space < 0 ? said : said.Substring(0, space);
            string rest = space < 0 ? "" : said.Substring(space + 1).Trim();
            try
            {
                return Verb(verb.ToLowerInvariant(), rest);
            }
            catch (Exception ex)
            {
                return verb + ": " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }

        private static string Verb(string verb, string rest)
        {
            switch (verb)
            {
                case "wait": Wait(Number(rest)); return "";
                case "board": return Board(Ship(rest));
                case "ashore": return Ashore(rest);
                case "house": return InHouse();
                case "walk": return Walk(rest);
                case "click": return Click(rest);
                case "look": return Look(rest);
                case "hold": return Hold(rest);
                case "drop": return Drop();
                case "key": return Key(rest);
                case "set": return Set(rest);
                case "weather": return Weather(rest);
                case "fog": RenderSettings.fogDensity = Number(rest); return "fog: density " + Show(RenderSettings.fogDensity, "F4");
                case "roll": return Roll(Number(rest));
                case "sail": return Sail(Number(rest));
                case "sea": return Sea(Number(rest));
                case "hour": Sun.sun.localTime = Number(rest); return "hour: " + Show(Sun.sun.localTime, "F1") + " on day " + GameState.day;
                case "day": GameState.day += (int)Number(rest); return "day: " + GameState.day;
                case "pirate": return Pirate(rest);
                case "plunder": return "plunder: " + DangerousWaters("Plunder").GetMethod("Board").Invoke(null, null);
                case "save": SaveLoadManager.instance.SaveGame(); return "save: saved on day " + GameState.day + " at " + Show(Sun.sun.localTime, "F1");
                case "load": return Load();
                case "sink": return Sink(true);
                case "refloat": return Sink(false);
                case "shipyard": return Shipyard(rest != "done");
                case "lose": return Lose(Ship(rest));
                case "heave": return Heave(Number(rest));
                case "shift": return Shift();
                case "see": return See(rest);
                default: throw new ArgumentException("no such verb (wait, board, ashore, house, walk, click, look, hold, drop, key, set, weather, fog, roll, sail, sea, hour, day, pirate, plunder, save, load, sink, refloat, shipyard, lose, heave, shift, see)");
            }
        }

        /// <summary>Runs frames of 1/30 s for that long.</summary>
        public static void Wait(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Frame));
            for (int i = 0; i < frames; i++)
            {
                EngineHost.Step(Frame);
            }
        }

        // ---- where he stands --------------------------------------------------------------------------

        /// <summary>Stands him on that ship's deck, where one boards her: she is the current boat (and your last).</summary>
        public static string Board(BoatRefs boat)
        {
            Vector3 at = boat == World.Sloop ? new Vector3(-0.7f, 1f, -0.3f) : new Vector3(0f, 1f, -1.5f);
            Stand(boat.walkCol, at, 0f, boat.transform, null);
            GameState.lastBoat = boat.transform;
            PurchasableBoat sale = boat.GetComponent<PurchasableBoat>();
            if (sale != null && sale.isPurchased())
            {
                GameState.lastOwnedBoat = boat.transform;
            }
            return "board: aboard the " + boat.name + ", ship-local " + Show(_feet);
        }

        private static string Ashore(string where)
        {
            if (where == "bone")
            {
                World.LoadBoneIsle();
                Vector3 at = World.KeeperMark + World.KeeperFaces * 2.5f;
                Stand(World.BoneIsle, at, Heading(-World.KeeperFaces), null, null);
                return "ashore: on Bone Isle, by the keeper's mark, island-local " + Show(_feet);
            }
            if (where == "goldrock")
            {
                World.LoadGoldRock();
                Stand(World.GoldRock, new Vector3(0.2f, 2f, 2.2f), Heading(new Vector3(1.17f, 0f, -0.95f)), null, null);
                return "ashore: in the tavern of Gold Rock City, island-local " + Show(_feet);
            }
            throw new ArgumentException("ashore bone or ashore goldrock");
        }

        private static string InHouse()
        {
            Stand(World.GoldRock, World.HouseAt + new Vector3(0f, 0.2f, 0f), 0f, null, World.HouseRoom);
            return "house: in your house on Gold Rock City, island-local " + Show(_feet);
        }

        /// <summary>Goes to that point of what he stands on (the floor under it), facing the way he went.</summary>
        private static string Walk(string words)
        {
            Vector3 to = Point(words);
            Vector3 way = to - _feet;
            way.y = 0f;
            if (way.sqrMagnitude > 1e-4f)
            {
                _yaw = Heading(way);
            }
            _feet = Floor(to);
            Carry();
            return "walk: at " + Where() + " " + Show(_feet);
        }

        private static void Stand(Transform frame, Vector3 feet, float yaw, Transform boat, Collider house)
        {
            GameState.currentBoat = boat;
            GameState.currentHouse = house;
            _frame = frame;
            _feet = feet;
            _yaw = yaw;
            _feet = Floor(feet);
            Carry();
        }

        /// <summary>Puts his body where his feet are on what he stands on, and his observer (with his eyes) at the same
        /// place of the ship's model when aboard.</summary>
        internal static void Carry()
        {
            if (_frame == null || World.Body == null)
            {
                return;
            }
            Quaternion turn = _frame.rotation * Quaternion.Euler(0f, _yaw, 0f);
            World.Body.transform.position = _frame.TransformPoint(_feet) + _frame.up * BodyOverFeet;
            World.Body.transform.rotation = turn;
            World.Observer.position = World.Body.transform.position;
            World.Observer.rotation = turn;
            BoatRefs boat = BoatOf(GameState.currentBoat);
            if (boat != null && boat.walkCol == _frame && boat.boatModel != null)
            {
                // His eyes are on her model, which heels while the walk copy stays level.
                World.Observer.position = boat.boatModel.TransformPoint(_frame.InverseTransformPoint(World.Body.transform.position));
                World.Observer.rotation = boat.boatModel.rotation * Quaternion.Euler(0f, _yaw, 0f);
            }
        }

        /// <summary>The floor under a point of what he stands on (from half a metre over it, down to 3 m), or the point.</summary>
        private static Vector3 Floor(Vector3 local)
        {
            Vector3 from = _frame.TransformPoint(local + Vector3.up * 0.5f);
            float best = float.MaxValue;
            Vector3 floor = local;
            foreach (RaycastHit hit in Physics.RaycastAll(from, -_frame.up, 3f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != World.Body && hit.distance < best)
                {
                    best = hit.distance;
                    floor = _frame.InverseTransformPoint(hit.point);
                }
            }
            return floor;
        }

        private static string Where()
        {
            return GameState.currentBoat != null ? "ship-local" : "island-local";
        }

        /// <summary>The heading, in degrees, of a way in the level.</summary>
        private static float Heading(Vector3 way)
        {
            return Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
        }

        // ---- the hand ---------------------------------------------------------------------------------

        /// <summary>Clicks the nearest button so named (or under something so named), with what is in the hand.</summary>
        private static string Click(string name)
        {
            GoPointerButton button = Button(name);
            int[] purse = (int[])PlayerGold.currency.Clone();
            World.Hand.Click(button);
            EngineHost.Step(Frame);
            StringBuilder paid = new StringBuilder();
            for (int i = 0; i < purse.Length && i < PlayerGold.currency.Length; i++)
            {
                if (purse[i] != PlayerGold.currency[i])
                {
                    paid.Append("click: your ").Append(PlayerGold.GetCurrencyName(i)).Append(' ').Append(purse[i]).Append(" -> ").Append(PlayerGold.currency[i]);
                }
            }
            return paid.ToString();
        }

        private static string Look(string name)
        {
            GoPointerButton button = Button(name);
            button.ExtraLateUpdate();
            return "look: " + button.lookText;
        }

        /// <summary>The nearest clickable button (its collider, if it has one, switched on) whose object or parent has that name.</summary>
        private static GoPointerButton Button(string name)
        {
            Vector3 eyes = World.Eyes.transform.position;
            GoPointerButton best = null;
            float nearest = float.MaxValue;
            foreach (GoPointerButton b in UnityEngine.Object.FindObjectsOfType<GoPointerButton>())
            {
                Collider c = b.GetComponent<Collider>();
                bool named = b.name == name || (b.transform.parent != null && b.transform.parent.name == name);
                if (!named || !b.enabled || (c != null && !c.enabled) || b == World.Hand.GetHeldItem())
                {
                    continue;
                }
                float d = Vector3.Distance(b.transform.position, eyes);
                if (d < nearest)
                {
                    nearest = d;
                    best = b;
                }
            }
            if (best == null)
            {
                throw new ArgumentException("nothing called '" + name + "' to click here");
            }
            return best;
        }

        private static readonly string[] Items = { "salted pork", "bread", "cheese", "bowl of stew", "salmon", "crate" };

        /// <summary>Takes a new item in hand (the one held before is put away).</summary>
        private static string Hold(string words)
        {
            string name = Items.FirstOrDefault(i => words == i || words.StartsWith(i + " "));
            if (name == null)
            {
                throw new ArgumentException("hold one of: " + string.Join(", ", Items));
            }
            string[] how = words.Substring(name.Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ShipItem before = World.Hand.GetHeldItem() as ShipItem;
            if (before != null)
            {
                before.DestroyItem();
            }
            ShipItem item = World.MakeItem(name, World.Eyes.transform, new Vector3(0.25f, -0.3f, 0.45f), how);
            World.Hand.PickUpItem(item);
            return "hold: " + words;
        }

        /// <summary>Lets go of what is in the hand: it falls to the floor under it and lies there, yours.</summary>
        private static string Drop()
        {
            PickupableItem held = World.Hand.GetHeldItem();
            World.Hand.DropItem();
            if (held == null)
            {
                return "drop: your hand is empty";
            }
            held.transform.SetParent(null, true);
            EngineHost.Step(Frame);
            return "drop: the " + held.name + " lies " + Place(held.transform);
        }

        /// <summary>Holds the keys (KeyCode names joined by +) for one frame.</summary>
        private static string Key(string keys)
        {
            foreach (string k in keys.Split('+'))
            {
                EngineHost.Held.Add((KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true));
            }
            EngineHost.Step(Frame);
            EngineHost.Held.Clear();
            return "";
        }

        /// <summary>Sets a plugin's setting from its text, as the config menu does: "SECTION: KEY = VALUE".</summary>
        private static string Set(string words)
        {
            int colon = words.IndexOf(':');
            int equals = colon < 0 ? -1 : words.IndexOf('=', colon);
            if (equals < 0)
            {
                throw new ArgumentException("set SECTION: KEY = VALUE");
            }
            string section = words.Substring(0, colon).Trim();
            string key = words.Substring(colon + 1, equals - colon - 1).Trim();
            string value = words.Substring(equals + 1).Trim();
            ConfigDefinition wanted = new ConfigDefinition(section, key);
            foreach (BepInEx.PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                ConfigFile config = plugin.Instance != null ? plugin.Instance.Config : null;
                if (config != null && config.Keys.Contains(wanted))
                {
                    ConfigEntryBase entry = config[section, key];
                    entry.SetSerializedValue(value);
                    return "set: [" + section + "] " + key + " = " + entry.BoxedValue;
                }
            }
            throw new ArgumentException("no setting [" + section + "] " + key);
        }

        // ---- the sea and the sky ----------------------------------------------------------------------

        private static string Weather(string words)
        {
            string[] w = words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || !new[] { "clear", "cloudy", "rain", "storm" }.Contains(w[0]))
            {
                throw new ArgumentException("weather clear|cloudy|rain|storm LERP");
            }
            WeatherStorms.instance.outCurrentWeather = w[0];
            WeatherStorms.instance.outCurrentLerp = w.Length > 1 ? Number(w[1]) : (w[0] == "clear" ? 0f : 1f);
            return "weather: " + w[0] + " " + Show(WeatherStorms.instance.outCurrentLerp, "F2");
        }

        /// <summary>Your ship: the one you stand on, or else your last.</summary>
        private static BoatRefs YourShip()
        {
            BoatRefs boat = BoatOf(GameState.currentBoat) ?? BoatOf(GameState.lastOwnedBoat);
            if (boat == null)
            {
                throw new InvalidOperationException("you have no ship here");
            }
            return boat;
        }

        /// <summary>Her model heels about her length; her walk copy, which the player and the pets stand on, stays level.</summary>
        private static string Roll(float degrees)
        {
            BoatRefs boat = YourShip();
            boat.boatModel.localRotation = Quaternion.Euler(0f, 0f, degrees);
            Carry();
            return "roll: the " + boat.name + " heels " + Show(degrees, "F0") + " degrees";
        }

        private static string Sail(float knots)
        {
            BoatRefs boat = YourShip();
            Rigidbody body = boat.GetComponent<Rigidbody>();
            Vector3 ahead = boat.transform.forward;
            ahead.y = 0f;
            body.velocity = ahead.normalized * (knots / 1.944f) + new Vector3(0f, body.velocity.y, 0f);
            return "sail: the " + boat.name + " makes " + Show(knots, "F1") + " knots";
        }

        /// <summary>Your ship is that far south of the nearest land (the islands all lie north of the start): open,
        /// warm water. The islands' tracker reads the distance from the next frame on.</summary>
        private static string Sea(float km)
        {
            BoatRefs boat = YourShip();
            IslandHorizon nearest = null;
            float best = float.MaxValue;
            foreach (IslandHorizon isle in IslandDistanceTracker.instance.islands)
            {
                float d = Vector3.Distance(isle.GetPosition(), boat.transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = isle;
                }
            }
            Vector3 at = nearest.GetPosition() + new Vector3(0f, 0f, -km * 1000f);
            boat.transform.position = new Vector3(at.x, boat.transform.position.y, at.z);
            Carry();
            EngineHost.Step(Frame);
            return "sea: the " + boat.name + " is " + Show(GameState.distanceToLand / 1000f, "F1") + " km from land, latitude "
                + Show(FloatingOriginManager.instance.GetGlobeCoords(boat.transform).z, "F1");
        }

        private static string Heave(float metres)
        {
            BoatRefs boat = YourShip();
            Rigidbody body = boat.GetComponent<Rigidbody>();
            Vector3 v = body.velocity;
            v.y = Mathf.Sqrt(2f * WorldTick.Gravity * Mathf.Max(0f, metres));
            body.velocity = v;
            return "heave: the " + boat.name + " is flung up at " + Show(v.y, "F1") + " m/s";
        }

        /// <summary>The game's floating origin shifts the world back by the player's place (a frame to ask, a frame to
        /// shift, a frame for it to be over).</summary>
        private static string Shift()
        {
            Vector3 by = World.Body.transform.position;
            FloatingOriginManager.instance.ShiftNow();
            for (int i = 0; i < 3; i++)
            {
                EngineHost.Step(Frame);
            }
            return "shift: the world shifted by " + Show(new Vector3(-by.x, 0f, -by.z));
        }

        // ---- the game ---------------------------------------------------------------------------------

        private static string Load()
        {
            if (!SaveLoadManager.instance.HasSave)
            {
                throw new InvalidOperationException("there is no save to load");
            }
            SaveLoadManager.instance.LoadGame();
            Carry();
            return "load: loaded, day " + GameState.day + " at " + Show(Sun.sun.localTime, "F1");
        }

        /// <summary>Your ship goes down (her hull sunk; she settles 8 m under), or is recovered, afloat at once.</summary>
        private static string Sink(bool down)
        {
            BoatRefs boat = YourShip();
            BoatDamage hull = boat.GetComponent<BoatDamage>();
            if (down)
            {
                hull.Sink();
            }
            else
            {
                hull.Recover();
                boat.transform.position = new Vector3(boat.transform.position.x, Crest.SampleHeightHelper.SeaLevel, boat.transform.position.z);
                boat.GetComponent<Rigidbody>().velocity = Vector3.zero;
                Carry();
            }
            return (down ? "sink: the " + boat.name + " goes down" : "refloat: the " + boat.name + " is recovered");
        }

        /// <summary>Your ship is hauled out in a shipyard (the game's shipyard open on her), or, with "done", the yard is left.</summary>
        private static string Shipyard(bool open)
        {
            BoatRefs boat = YourShip();
            if (GameState.currentShipyard != null)
            {
                UnityEngine.Object.Destroy(GameState.currentShipyard.gameObject);
                GameState.currentShipyard = null;
            }
            if (!open)
            {
                return "shipyard: done, the " + boat.name + " is back in the water";
            }
            GameState.currentShipyard = new GameObject("shipyard").AddComponent<global::Shipyard>();
            GameState.currentShipyard.currentBoat = boat.gameObject;
            return "shipyard: the " + boat.name + " is hauled out in the shipyard";
        }

        /// <summary>That ship is gone for good. Your last ship is then the nearest one left of yours; standing on her,
        /// you are taken aboard it.</summary>
        private static string Lose(BoatRefs boat)
        {
            bool wasOn = GameState.currentBoat == boat.transform;
            UnityEngine.Object.Destroy(boat.gameObject);
            BoatRefs other = null;
            float best = float.MaxValue;
            foreach (BoatRefs b in new[] { World.Sloop, World.Ketch })
            {
                if (b != null && b != boat && b.GetComponent<PurchasableBoat>().isPurchased())
                {
                    float d = Vector3.Distance(b.transform.position, boat.transform.position);
                    if (d < best)
                    {
                        best = d;
                        other = b;
                    }
                }
            }
            Transform next = other != null ? other.transform : null;
            if (GameState.lastOwnedBoat == boat.transform)
            {
                GameState.lastOwnedBoat = next;
            }
            if (GameState.lastBoat == boat.transform)
            {
                GameState.lastBoat = next;
            }
            string said = "lose: the " + boat.name + " is gone";
            if (wasOn)
            {
                if (other != null)
                {
                    said += "; " + Board(other);
                }
                else
                {
                    Ashore("bone");
                    said += "; you are put ashore on Bone Isle";
                }
            }
            EngineHost.Step(Frame);
            return said;
        }

        private static string Pirate(string words)
        {
            Type ship = DangerousWaters("PirateShip");
            if (words == "gone")
            {
                ship.GetMethod("Clear").Invoke(null, null);
                return "pirate: gone";
            }
            string[] w = words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length != 2)
            {
                throw new ArgumentException("pirate Approach|Pursue|Alongside DIST, pirate hit N, or pirate gone");
            }
            if (w[0] == "hit")
            {
                return "pirate: " + DangerousWaters("DWPirateNerve").GetMethod("Hit").Invoke(null, new object[] { Number(w[1]) });
            }
            ship.GetMethod("Spawn").Invoke(null, new object[] { w[0], Number(w[1]) });
            return "pirate: " + w[0] + ", " + w[1] + " m off the bow";
        }

        /// <summary>A type of Dangerous Waters' (loaded beside the plugin), found by name.</summary>
        private static Type DangerousWaters(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType("DangerousWaters." + name);
                if (t != null)
                {
                    return t;
                }
            }
            throw new InvalidOperationException("Dangerous Waters is not loaded");
        }

        // ---- reading the world ------------------------------------------------------------------------

        private static readonly string[] States =
        {
            "Idle", "Walk", "Guard", "AlertRelaxed", "Sleep", "Protect", "Sentry", "Trot", "BraceWalk", "Defend",
            "Sit", "Lie", "Curl", "Crouch", "Hunker", "Look", "Groom", "Pounce", "Play", "Preen", "Pace", "Call",
            "Spring", "Eat", "Alarm", "Brown", "Settle", "Glide", "Flap", "Hover", "Dive", "HoverDown", "HoverCry",
            "HoverDownCry", "TakeOff", "Land"
        };

        /// <summary>Each object of that name: where it is (ship-local on a ship, island-local on an island), whether it is
        /// shown (and in your view), its animator's state, its text, the points of its line, and for food how far it has
        /// spoiled (0 fresh to 1 spoiled).</summary>
        private static string See(string name)
        {
            StringBuilder said = new StringBuilder();
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t.name != name || !t.gameObject.scene.IsValid())
                {
                    continue;
                }
                if (said.Length > 0)
                {
                    said.Append('\n');
                }
                said.Append("see: ").Append(name).Append(", ").Append(Place(t));
                Renderer[] shown = t.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
                said.Append(t.gameObject.activeInHierarchy && shown.Length > 0 ? ", shown" : ", hidden");
                if (shown.Any(r => r.isVisible))
                {
                    said.Append(", in view");
                }
                Animator anim = t.GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    AnimatorStateInfo now = anim.GetCurrentAnimatorStateInfo(0);
                    string state = States.FirstOrDefault(s => now.IsName(s));
                    said.Append(", ").Append(state ?? "State " + anim.GetInteger("State"));
                }
                foreach (string text in t.GetComponentsInChildren<TextMesh>(false).Select(m => m.text).Distinct())
                {
                    said.Append(", text \"").Append(text.Replace("\n", " / ")).Append('"');
                }
                LineRenderer line = t.GetComponent<LineRenderer>();
                if (line != null && line.enabled && line.positionCount > 0)
                {
                    said.Append(", points");
                    for (int i = 0; i < line.positionCount; i++)
                    {
                        said.Append(' ').Append(Show(line.GetPosition(i)));
                    }
                }
                FoodState food = t.GetComponent<FoodState>();
                BowlItem bowl = t.GetComponent<BowlItem>();
                if (food != null || bowl != null)
                {
                    said.Append(", spoiled ").Append(Show(food != null ? food.spoiled : bowl.spoil, "F4"));
                }
            }
            return said.Length > 0 ? said.ToString() : "see: nothing called '" + name + "'";
        }

        /// <summary>Where something is: on a ship (in her model's space), on or by an island (its own space, which runs
        /// 0 to 1000 m) or in the world.</summary>
        private static string Place(Transform t)
        {
            BoatRefs boat = t.GetComponentInParent<BoatRefs>();
            if (boat != null && boat.boatModel != null)
            {
                return "ship-local " + Show(boat.boatModel.InverseTransformPoint(t.position)) + " on the " + boat.name;
            }
            foreach (Transform island in new[] { World.BoneIsle, World.GoldRock })
            {
                Vector3 local = island.InverseTransformPoint(t.position);
                if (Mathf.Abs(local.x - 500f) < 600f && Mathf.Abs(local.z - 500f) < 600f)
                {
                    return "island-local " + Show(local) + " on " + island.name;
                }
            }
            return "world " + Show(t.position);
        }

        // ---- words ------------------------------------------------------------------------------------

        private static BoatRefs Ship(string name)
        {
            foreach (BoatRefs b in new[] { World.Sloop, World.Ketch, World.Trader })
            {
                if (b != null && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }
            throw new ArgumentException("no ship called '" + name + "' (Sloop, Ketch, Trader)");
        }

        /// <summary>The boat a transform belongs to, as the plugin finds it.</summary>
        private static BoatRefs BoatOf(Transform t)
        {
            return t != null ? t.GetComponentInParent<BoatRefs>() : null;
        }

        private static float Number(string s)
        {
            return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Vector3 Point(string words)
        {
            string[] w = words.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length != 3)
            {
                throw new ArgumentException("walk X Y Z");
            }
            return new Vector3(Number(w[0]), Number(w[1]), Number(w[2]));
        }

        private static string Show(float v, string format)
        {
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string Show(Vector3 v)
        {
            return "(" + Show(v.x, "F2") + ", " + Show(v.y, "F2") + ", " + Show(v.z, "F2") + ")";
        }
    }
}
