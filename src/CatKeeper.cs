using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroLin
{
    /// <summary>
    /// The ship's cat.
    ///
    /// While she is aboard a ship or house of yours, the food there spoils more
    /// slowly. She is first found at the tavern in Gold Rock City, where
    /// feeding her makes her yours; she then comes aboard the next ship of
    /// yours you stand on. She needs feeding, and her place is kept in the save.
    /// </summary>
    internal class CatKeeper : MonoBehaviour
    {
        // The cat
        public CatKeeper()
        {
        }

        private const string BundleFile = "furstcat";
        private const string PrefabPath = "assets/furstcat/cat.prefab";
        private const string SaveKey = "GalroLin.cat";
        private const string DefaultName = "The ship's cat";

        /// <summary>How loud her meows at the tavern are, against the sound setting.</summary>
        internal const float Quiet = 0.45f;

        /// <summary>The build index of the scene the tavern is looked for in.</summary>
        private const int TavernScene = 1;

        /// <summary>
        /// Set in Setup; the static save patches reach the keeper only through this.
        /// </summary>
        internal static CatKeeper Instance;

        // Settings
        internal ConfigEntry<string> CatName;
        internal ConfigEntry<float> CatSize;
        internal ConfigEntry<float> WalkSpeed;
        internal ConfigEntry<float> TrotSpeed;
        internal ConfigEntry<float> SoundVolume;
        internal ConfigEntry<float> SpoilCut;
        internal ConfigEntry<float> CrossWithin;
        internal ConfigEntry<float> BellyDays;
        internal ConfigEntry<float> HuntFeeds;
        internal ConfigEntry<bool> NeedsFeeding;

        // Settings: tests
        ConfigEntry<bool> GiveCatNow;
        ConfigEntry<bool> HuntNow;
        ConfigEntry<bool> EmptyBellyNow;

        // The cat, loaded
        GameObject _prefab;
        AssetBundle _bundle;

        // Her ship, and the state of her
        internal ShipCat Cat;
        bool _fed;
        bool _hadCat;
        bool _sunk;
        string _pending;
        float _pendingAt;
        float _tick;

        // The tavern cat: she sits on the rumour man's table until she is fed,
        // and then comes aboard the first ship of yours you stand on.
        GameObject _tavernScen;
        GameObject _tavernCat;
        bool _tavernBuilt;

        // The food she watches, and her own
        readonly Dictionary<FoodState, float> _spoilSeen = new Dictionary<FoodState, float>();
        readonly Dictionary<MonoBehaviour, float> _dishSeen = new Dictionary<MonoBehaviour, float>();
        internal float Food = 100f;

        // The bartender's word about her.
        bool _barBuilt;
        KeeperSpeech _barSpeech;
        static readonly string[] BarWarns =
        {
            "Don't you go feeding that cat. Feed her once and you'll never get rid of her."
        };
        static readonly string[] BarToldYou =
        {
            "I told you. You'll never get rid of her now."
        };

        /// <summary>The bowl is used: false and she keeps on the ship's rats.</summary>
        internal bool FeedingOn => NeedsFeeding.Value;

        /// <summary>She has nothing to eat, and is lying down until she is fed.</summary>
        internal bool Starved => FeedingOn && Food <= 0f;

        float _spoilAt;
        float _spoilSaved;

        internal string Called
        {
            get
            {
                // A blank name falls back to the default; any other name is trimmed.
                return string.IsNullOrWhiteSpace(CatName.Value) ? DefaultName : CatName.Value.Trim();
            }
        }

        /// <summary>Her size, clamped to the setting's range.</summary>
        internal float SizeNow => Mathf.Clamp(CatSize.Value, 0.7f, 1.5f);

        /// <summary>She has no ship of her own to be on, so the tavern has her.</summary>
        bool AtTavern => _prefab != null && (Cat == null || _sunk);

        // Setup
        internal void Setup(ConfigFile cfg, Harmony h)
        {
            Instance = this;

            CatName = cfg.Bind(
                "Cat", "Name", DefaultName,
                "What her look text and her messages call her.");
            CatSize = cfg.Bind(
                "Cat", "Size", 1f,
                new ConfigDescription(
                    "Against the model: at 1 her back is 27 cm over the deck and she is 56 cm from nose to tail.",
                    new AcceptableValueRange<float>(0.7f, 1.5f)));
            // A new size applies at once, both aboard and at the tavern.
            CatSize.SettingChanged += (s, e) => { if (Cat != null) Cat.ApplySize(SizeNow); ScaleTavernCat(); };
            WalkSpeed = cfg.Bind(
                "Cat", "Walk speed (m per s)", 0.37f,
                "How fast she strolls from one roost to the next.");
            TrotSpeed = cfg.Bind(
                "Cat", "Trot speed (m per s)", 0.9f,
                "How fast she makes for cover when the sea gets up.");
            SoundVolume = cfg.Bind(
                "Cat", "Sound volume", 0.7f,
                new ConfigDescription(
                    "Her purring and her meows, from the Sounds folder beside the DLL.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SpoilCut = cfg.Bind(
                "Cat", "Food spoils slower by (percent)", 40f,
                new ConfigDescription(
                    "All the food on her ship spoils this much slower while she is aboard it: the rats are kept off it.",
                    new AcceptableValueRange<float>(0f, 100f)));
            CrossWithin = cfg.Bind(
                "Cat", "Comes across to your other ship within (m)", 50f,
                new ConfigDescription(
                    "You step on to another ship of yours this close to hers, and she comes across to it. 0: never, she stays aboard the ship she is on.",
                    new AcceptableValueRange<float>(0f, 500f)));
            NeedsFeeding = cfg.Bind(
                "Cat", "She needs feeding", true,
                "Off: she never goes hungry.");
            BellyDays = cfg.Bind(
                "Cat", "A full belly lasts (game days)", 14f,
                "From full to starving, with no hunting. Starving, she sleeps, does not hunt and the rats are back at the food, until she is fed.");
            HuntFeeds = cfg.Bind(
                "Cat", "A hunt feeds her (percent)", 1f,
                new ConfigDescription(
                    "What each pounce adds to her food meter: she lives on the mice.",
                    new AcceptableValueRange<float>(0f, 25f)));
            EmptyBellyNow = cfg.Bind(
                "Testing", "Empty the cat belly now", false,
                "Her food meter goes to nothing, and this switches itself off again. For testing.");
            GiveCatNow = cfg.Bind(
                "Testing", "Give me a cat now", false,
                "Puts the cat aboard your ship at once, free, and switches itself off again. For testing.");
            HuntNow = cfg.Bind(
                "Testing", "Send the cat hunting now", false,
                "In calm weather she goes off to hunt at once, whatever the ship's speed, and this switches itself off again. For testing.");

            // Her place goes into the game's mod data when it is saved, and is
            // read back after the game has loaded it.
            try
            {
                // A patch that fails skips the ones after it in this block; the bundle still
                // loads.
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "SaveModData"), null,
                    new HarmonyMethod(typeof(CatKeeper), nameof(AfterSaveModData)));
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadModData"), null,
                    new HarmonyMethod(typeof(CatKeeper), nameof(AfterLoadModData)));

                // Loading a save first clears out the cat of the game before it.
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadGame"),
                    new HarmonyMethod(typeof(CatKeeper), nameof(BeforeLoadGame)), null);
            }
            catch (Exception e)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the cat's place in the save - " + e.Message);
            }

            LoadBundle();
        }

        // The prefab, its bundled textures, and a Standard shader to show it with.
        void LoadBundle()
        {
            // With no directory for the assembly, the file name is used on its own.
            var path = Path.Combine(Path.GetDirectoryName(typeof(CatKeeper).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no cat: the file 'furstcat' must sit beside GalroLin.dll.");
                return;
            }

            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle != null)
                    _prefab = _bundle.LoadAsset<GameObject>(PrefabPath);
            }
            catch (Exception e)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the cat would not load - " + e.Message);
            }

            if (_prefab == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no cat: the bundle holds no '" + PrefabPath + "'.");
                return;
            }

            // Bundled materials on the Standard shader get the game's own Standard.
            var std = Shader.Find("Standard");
            // A material is switched only when its shader is named "Standard" and the game has
            // one.
            foreach (var r in _prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                    if (m != null && std != null && m.shader != null && m.shader.name == "Standard")
                        m.shader = std;
            }

            var smr = _prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            GalroLinPlugin.Log.LogInfo("GalroLin: the ship's cat is loaded - " +
                (smr == null || smr.sharedMesh == null ? "no skinned mesh!" : smr.sharedMesh.vertexCount + " verts") + ".");
        }

        void Update()
        {
            if (_prefab == null) return;

            if (_pending != null && Time.time >= _pendingAt && GameState.playing && !GameState.currentlyLoading)
            {
                var v = _pending;
                // _pending is cleared before FromSave runs, so an entry that throws is dropped
                // rather than tried every frame. FromSave sets it again itself while a house is
                // still loading.
                _pending = null;
                try { FromSave(v); }
                catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: placing the cat from the save - " + e.Message + "\n" + e.StackTrace); }
            }

            // Each test switch is set back to false first, so it acts once per flip.
            if (GiveCatNow.Value)
            {
                GiveCatNow.Value = false;
                if (Cat != null)
                    GalroLinPlugin.Note("You have a cat already - she is aboard the " + Cat.BoatName + ".");
                else
                {
                    var b = GalroLinPlugin.PlayersBoat();
                    if (b == null)
                        GalroLinPlugin.Note("GalroLin: no ship of yours found to put her on.");
                    else
                    {
                        // A cat given for testing cancels a tavern feeding still waiting to come
                        // aboard.
                        _fed = false;
                        Food = 100f;
                        Spawn(b, null, null);
                        GalroLinPlugin.Note("The cat is aboard (testing).");
                    }
                }
            }

            if (HuntNow.Value)
            {
                HuntNow.Value = false;
                if (Cat != null)
                    Cat.HuntNow();
                else
                    GalroLinPlugin.Note("You have no cat.");
            }

            if (EmptyBellyNow.Value)
            {
                EmptyBellyNow.Value = false;
                Food = 0f;
                GalroLinPlugin.Note("The cat's belly is empty (testing).");
            }

            // Her food goes down with game time, every frame.
            if (Cat != null && !_sunk && FeedingOn && Food > 0f)
            {
                var sun = Sun.sun;
                // Full to empty takes 24 × BellyDays units of deltaTime × sun.timescale. At the
                // default 14 days that is 336 units, so each unit takes about 0.30 points. The
                // 0.05 floor keeps a setting of zero or below from dividing by zero or filling her
                // belly; at the floor each unit takes about 83 points.
                if (sun != null && !Sun.SunPaused())
                    Food = Mathf.Max(0f,
                        Food - Time.deltaTime * sun.timescale * 100f / (24f * Mathf.Max(0.05f, BellyDays.Value)));
            }

            // The rest runs once per second of game time.
            if (Time.time < _tick) return;
            _tick = Time.time + 1f;

            try { Tick(); }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: the cat - " + e.Message + "\n" + e.StackTrace); }

            // On a failure the tavern cat counts as built, so the build is not tried again every
            // second. It is tried afresh once the scene changes or she is no longer wanted there.
            try { TavernTick(); }
            catch (Exception e) { _tavernBuilt = true; GalroLinPlugin.Log.LogWarning("GalroLin: the tavern's cat - " + e.Message + "\n" + e.StackTrace); }
        }

        void Tick()
        {
            bool inGame = GameState.playing && !GameState.currentlyLoading;

            // The ship she stood on is gone: she goes aboard the ship you are
            // on if it is yours, or else back to the tavern.
            if (Cat == null && _hadCat)
            {
                // Cat reads null while _hadCat is set only when her object was destroyed some
                // other way. Spawn, FeedAtTavern and BeforeLoadGame all either replace her at once
                // or clear the flag. The flag is cleared first so this runs once, even out of
                // game, where the tavern simply has her.
                _hadCat = false;
                _sunk = false;
                if (!inGame) return;
                var nb = GalroLinPlugin.PlayersBoat();
                // Only a ship of yours with a deck to walk on (walkCol) will take her.
                if (nb != null && (nb.walkCol == null || !GalroLinPlugin.Owned(nb))) nb = null;
                GalroLinPlugin.Log.LogWarning("GalroLin: the cat's ship is gone" +
                    (nb != null ? " - she goes aboard the " + nb.name + "." : " and you have no other: she is back at the tavern."));
                if (nb != null)
                {
                    Spawn(nb, null, null);
                    GalroLinPlugin.Note(Called + " is aboard the " + Cat.BoatName + " now.");
                }
                else
                    GalroLinPlugin.Note(Called + " went down with her ship. She may be found again in the tavern at Gold Rock City.");
                return;
            }

            if (!inGame)
                return;
            var cur = GalroLinPlugin.BoatOf(GameState.currentBoat);
            bool onMine = cur != null && cur.walkCol != null && GalroLinPlugin.Owned(cur);

            // Fed in the tavern: aboard the first ship of yours she is stepped
            // on, whichever it is.
            if (_fed)
            {
                // While she is fed and not yet aboard, Cat is null, so her food does not fall and
                // nothing below runs.
                if (onMine)
                {
                    _fed = false;
                    Spawn(cur, null, null);
                    GalroLinPlugin.Note(Called + " has followed you aboard the " + Cat.BoatName + ".");
                }
                return;
            }

            if (Cat == null)
                return;

            // Her ship going down takes her with it; recovered, she is back.
            _hadCat = true;
            // Her BoatDamage may sit on the ship itself or above it. Once sunk she is hidden,
            // AtTavern turns true and the tavern has her as well. Once recovered she shows again
            // where she was.
            if (Cat.Boat != null)
            {
                var dmg = Cat.Boat.GetComponent<BoatDamage>();
                if (dmg == null) dmg = Cat.Boat.GetComponentInParent<BoatDamage>();
                bool now = dmg != null && dmg.sunk;
                if (now != _sunk)
                {
                    _sunk = now;
                    Cat.gameObject.SetActive(!now);
                    GalroLinPlugin.Log.LogInfo("GalroLin: the " + Cat.BoatName + " has " + (now ? "gone down, and the cat with her." : "been recovered, and the cat with her."));
                    if (now)
                        GalroLinPlugin.Note(Called + " went down with the " + Cat.BoatName + ". Recover the ship, or look for her in the tavern at Gold Rock City.");
                    else
                        GalroLinPlugin.Note(Called + " is still aboard the " + Cat.BoatName + ".");
                }
            }

            // She never crosses from a house; CalledAboard does that. From a sunk ship she crosses
            // to any ship of yours you step on, whatever the distance; otherwise only within
            // CrossWithin. Food is kept only on a tick when she does not cross and is neither sunk
            // nor starving.
            if (onMine && cur != Cat.Boat && !(Cat.Boat is HomeRefs) && (_sunk || Close(cur, Cat.Boat)))
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat comes across from the " + Cat.BoatName + " to the " + cur.name + ".");
                Spawn(cur, null, null);
                GalroLinPlugin.Note(Called + " has come across to the " + Cat.BoatName + ".");
            }
            else if (!_sunk && !Starved)
                SpoilSweep();
        }

        /// <summary>You sleep in one of your houses: the cat goes there to sleep too.</summary>
        internal void CalledHome(HomeRefs home)
        {
            if (Cat == null || Cat.Boat == home) return;
            GalroLinPlugin.Log.LogInfo("GalroLin: home number " + home.Save.sceneIndex + " is the cat's home now (from the " + Cat.BoatName + ").");
            Spawn(home, null, null);
            GalroLinPlugin.Note("This house is " + Called + "'s home too.");
        }

        /// <summary>You called her: she comes to stand on the ship you are on.</summary>
        internal void CalledAboard(BoatRefs ship)
        {
            if (Cat == null || !(Cat.Boat is HomeRefs) || ship.walkCol == null) return;
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat comes back aboard the " + ship.name + " from her home.");
            Spawn(ship, null, null);
            GalroLinPlugin.Note(Called + " is aboard the " + Cat.BoatName + " now.");
        }

        bool Close(BoatRefs a, BoatRefs b)
        {
            float within = CrossWithin.Value;
            // A CrossWithin of 0 never counts as close.
            return within > 0f && b != null &&
                Vector3.Distance(a.transform.position, b.transform.position) <= within;
        }

        // Everything by ship
        void Spawn(BoatRefs boat, Vector3? at, Vector3? fwd)
        {
            if (_prefab == null || boat == null) return;
            // Any cat she had is destroyed first, so there is only ever one ShipCat. The spoil
            // baselines belong to the last ship and are cleared, so the first sweep after a move
            // only records.
            if (Cat != null)
            {
                Destroy(Cat.gameObject);
                Cat = null;
            }
            _sunk = false;
            _hadCat = true;
            _spoilSeen.Clear();
            _dishSeen.Clear();
            Cat = ShipCat.Make(_prefab, boat, at, fwd);
        }

        // The food
        // Every five seconds, each food item on her ship gets back the set
        // share of the spoiling it has gained since the last look.
        void SpoilSweep()
        {
            // Paced by unscaled time: every five real seconds, whatever the time scale.
            if (Time.unscaledTime < _spoilAt) return;
            _spoilAt = Time.unscaledTime + 5f;

            // keep is the share of new spoiling left on the item: 0 percent leaves all of it, 100
            // leaves none.
            float keep = 1f - Mathf.Clamp01(SpoilCut.Value / 100f);
            int watched = 0;

            // Whether a ship is hers is asked once per ship.
            var hers = new Dictionary<Transform, bool>();
            foreach (var fs in UnityEngine.Object.FindObjectsOfType<FoodState>())
            {
                var si = fs.GetComponent<ShipItem>();
                // Unsold items are not hers to keep. Items off a ship count only while she lives
                // in a house, where ItemIsMine decides by the item itself.
                if (si == null || !si.sold || (si.currentActualBoat == null && !(Cat.Boat is HomeRefs)))
                    { _spoilSeen.Remove(fs); continue; }

                // At home the house is her deck.
                bool mine;
                if (Cat.Boat is HomeRefs) mine = Cat.ItemIsMine(si);
                else if (!hers.TryGetValue(si.currentActualBoat, out mine))
                    hers[si.currentActualBoat] = mine = Cat.ItemIsMine(si.currentActualBoat);
                if (!mine) { _spoilSeen.Remove(fs); continue; }

                watched++;
                // Only the growth since the last look is cut, and the cut value becomes the new
                // baseline, so nothing is cut twice. An item seen for the first time is only
                // recorded. With the default 40 percent, keep is 0.6: spoiling that rose from 0.20
                // to 0.30 is set back to 0.26, and 0.04 goes on the saved total.
                if (_spoilSeen.TryGetValue(fs, out float was) && fs.spoiled > was)
                {
                    float g = fs.spoiled - was;
                    fs.spoiled = was + g * keep;
                    _spoilSaved += g * (1f - keep);
                }
                _spoilSeen[fs] = fs.spoiled;
            }

            // Forget items that no longer exist.
            if (_spoilSeen.Count > watched + 64)
            {
                var dead = new List<FoodState>();
                foreach (var fs in _spoilSeen.Keys) if (fs == null) dead.Add(fs);
                foreach (var fs in dead) _spoilSeen.Remove(fs);
            }

            DishSweep(keep, hers);

            var plugin = GalroLinPlugin.Instance;
            if (plugin != null && plugin.LogReadings.Value)
                GalroLinPlugin.Log.LogInfo("GalroLin readings: the cat watches " + watched + " food(s) aboard the " + Cat.BoatName + ", " + _spoilSaved.ToString("F3") + " of spoiling saved so far.");
        }

        // Bowls and soup mugs keep their spoiling in a 'spoil' field of their
        // own: it is slowed the same way.
        void DishSweep(float keep, Dictionary<Transform, bool> hers)
        {
            foreach (var si in UnityEngine.Object.FindObjectsOfType<ShipItem>())
            {
                if (si == null || !si.sold) continue;
                if (si.currentActualBoat == null && !(Cat.Boat is HomeRefs)) continue;
                bool mine;
                if (Cat.Boat is HomeRefs) mine = Cat.ItemIsMine(si);
                else if (!hers.TryGetValue(si.currentActualBoat, out mine))
                    hers[si.currentActualBoat] = mine = Cat.ItemIsMine(si.currentActualBoat);
                if (!mine) continue;

                foreach (var mb in si.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    string kind = mb.GetType().Name;
                    if (kind != "BowlItem" && kind != "SoupMug") continue;
                    // The field is found by name on those two types, and is used only if it is a
                    // float.
                    var spoil = mb.GetType().GetField("spoil");
                    if (spoil == null || spoil.FieldType != typeof(float)) continue;
                    float now = (float)spoil.GetValue(mb);

                    if (_dishSeen.TryGetValue(mb, out float was) && now > was)
                    {
                        now = was + (now - was) * keep;
                        spoil.SetValue(mb, now);
                    }
                    _dishSeen[mb] = now;
                }
            }
            // Pruned only past 256 entries, so the scan does not run on every sweep.
            if (_dishSeen.Count > 256)
            {
                var dead = new List<MonoBehaviour>();
                foreach (var mb in _dishSeen.Keys) if (mb == null) dead.Add(mb);
                foreach (var mb in dead) _dishSeen.Remove(mb);
            }
        }

        // The tavern (Gold Rock City): the rumour man's table
        void TavernTick()
        {
            GameObject scen = null;
            var sc = SceneManager.GetSceneByBuildIndex(TavernScene);
            if (sc.isLoaded)
                foreach (var r in sc.GetRootGameObjects())
                    if (r.GetComponent<IslandSceneryScene>() != null) { scen = r; break; }

            // A new or unloaded scene drops every reference to the old one; building waits for the
            // next tick.
            if (scen != _tavernScen)
            {
                _tavernScen = scen;
                _tavernBuilt = false;
                _tavernCat = null;
                _barBuilt = false;
                _barSpeech = null;
                return;
            }
            if (scen == null) return;

            // The bartender warns you off feeding her until she is yours.
            if (!_barBuilt)
            {
                _barBuilt = true;
                BuildBarSpeech(scen.transform);
            }
            if (_barSpeech != null)
                _barSpeech.Saying(Cat != null || _fed ? BarToldYou : BarWarns);

            // She is wanted at the tavern while you have no cat or yours is sunk, or while she is
            // fed and not yet aboard. She is never wanted while a save entry is still waiting,
            // since that entry may yet place her.
            bool wanted = (AtTavern || _fed) && _pending == null && GameState.playing && !GameState.currentlyLoading;
            if (wanted && !_tavernBuilt)
            {
                _tavernBuilt = true;
                BuildTavernCat(scen.transform);
            }
            if (!wanted)
            {
                if (_tavernCat != null) Destroy(_tavernCat);
                _tavernCat = null;
                _tavernBuilt = false;
            }
        }

        // On the table nearest the rumour man, at the clear spot of its top
        // closest to him; with no table, on the floor beside him.
        void BuildTavernCat(Transform scen)
        {
            var rumourMan = scen.GetComponentInChildren<TavernRumorsDude>(true);
            if (rumourMan == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no rumour man in Gold Rock City's tavern - no cat there.");
                return;
            }

            Vector3 manAt = rumourMan.transform.position;

            Vector3 spot = manAt + rumourMan.transform.right * 0.7f;
            Transform table = null;
            // Only tables within 2.2 m of him on the ground plane count. The name also matches
            // names that go on after a space.
            float best = 2.2f;
            foreach (var t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("furniture_table_3 ") && t.name != "furniture_table_3") continue;
                float d = Vector2.Distance(
                    new Vector2(t.position.x, t.position.z),
                    new Vector2(manAt.x, manAt.z));
                if (d < best) { best = d; table = t; }
            }

            Quaternion faces = Quaternion.LookRotation(rumourMan.transform.right, Vector3.up);
            if (table != null && TableTop(table, out Vector3 mid, out float top))
            {
                // From the table's middle towards him, to the last spot still
                // on its top, and a little back from the edge.
                Vector3 d = (manAt - mid) - new Vector3(0f, manAt.y - mid.y, 0f);
                d.y = 0f;
                d.Normalize();
                Vector3 last = mid;
                // Steps out 3 cm at a time to 1.2 m, keeping the last point still on the top; that
                // point is then moved 13 cm back from the edge.
                for (float t = 0.03f; t < 1.2f; t += 0.03f)
                {
                    Vector3 p = mid + d * t;
                    if (!OnTop(table, p, top)) break;
                    last = p;
                }
                last -= d * 0.13f;

                // Moved along his right, if the top has room for her there.
                Vector3 beside = last + rumourMan.transform.right * 0.25f;
                // She is moved 25 cm only if that spot, a point 14 cm further along his right and
                // a point 12 cm towards him are all still on the top.
                if (OnTop(table, beside, top)
                    && OnTop(table, beside + rumourMan.transform.right * 0.14f, top)
                    && OnTop(table, beside + d * 0.12f, top))
                    last = beside;

                spot = new Vector3(last.x, top, last.z);
                // Cross(up, d) lies along the table's edge, so she sits side-on to him.
                faces = Quaternion.LookRotation(Vector3.Cross(Vector3.up, d), Vector3.up);
            }
            else
            {
                table = null;
                GalroLinPlugin.Log.LogWarning("GalroLin: no table found by the rumour man - the cat sits on the floor beside him.");
                // On the highest solid ground under the spot.
                float fhit = float.MinValue;
                // A ray from 1.5 m above the spot, 3 m down; the player's own collider is passed
                // over. With no hit she keeps his height.
                foreach (var hit in Physics.RaycastAll(spot + Vector3.up * 1.5f, Vector3.down, 3f, ~0,
                    QueryTriggerInteraction.Ignore))
                    if (hit.point.y > fhit && hit.collider != Refs.charController)
                        fhit = hit.point.y;
                if (fhit > float.MinValue) spot.y = fhit;
            }

            // Parented to the scene with her world position kept; ScaleTavernCat then undoes the
            // scene's scale.
            _tavernCat = Instantiate(_prefab, scen, true);
            _tavernCat.name = "GalroLin tavern cat";
            _tavernCat.transform.position = spot;
            _tavernCat.transform.rotation = faces;
            ScaleTavernCat();

            var anm = _tavernCat.GetComponentInChildren<Animator>();
            if (anm != null)
            {
                // No root motion, so her animations cannot walk her off the spot.
                anm.applyRootMotion = false;
                anm.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }

            // A hidden trigger round her body to click her by.
            var b = new GameObject("click her");
            b.transform.SetParent(_tavernCat.transform, false);
            b.layer = GalroLinPlugin.WorldButtonLayer();
            b.AddComponent<MeshFilter>();
            b.AddComponent<MeshRenderer>().enabled = false;
            var col = b.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = new Vector3(0f, 0.17f, 0f);
            // A 30 × 40 × 50 cm box at size 1, centred 17 cm up, that grows with her.
            col.size = new Vector3(0.30f, 0.40f, 0.50f);
            var db = b.AddComponent<DogButton>();
            db.click = TavernStroke;
            db.look = TavernLook;
            db.itemClick = FeedAtTavern;

            _tavernCat.AddComponent<TavernCat>().Keeper = this;

            GalroLinPlugin.Log.LogInfo("GalroLin: the tavern's cat sits " +
                (table != null ? "on '" + table.name + "'" : "on the floor") + " " +
                Vector3.Distance(spot, manAt).ToString("F2") + " m from the rumour man, height " +
                (spot.y - manAt.y).ToString("F2") + " m over his feet.");
        }

        // The bartender's word hangs over the tavern nearest the rumour man.
        void BuildBarSpeech(Transform scen)
        {
            var rumourMan = scen.GetComponentInChildren<TavernRumorsDude>(true);
            Tavern bar = null;
            float best = float.MaxValue;
            foreach (var t in scen.GetComponentsInChildren<Tavern>(true))
            {
                // With no rumour man every distance is 0, so the first Tavern found is taken.
                float d = rumourMan != null ? Vector3.Distance(t.transform.position, rumourMan.transform.position) : 0f;
                if (d < best) { best = d; bar = t; }
            }
            if (bar == null || bar.roomUI == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no bartender found in Gold Rock City's tavern - no word from him about the cat.");
                return;
            }

            _barSpeech = Breeder.MakeSpeech("GalroLin bartender's speech", scen, Vector3.zero, GalroLinPlugin.GameFont());
            var tf = _barSpeech.transform;
            tf.position = bar.roomUI.transform.position + Vector3.up * 0.55f;
            var s = scen.lossyScale;
            // The inverse of the scene's scale, so the speech keeps its own size.
            tf.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
            _barSpeech.Lines = BarWarns;
            GalroLinPlugin.Log.LogInfo("GalroLin: the bartender's word about the cat hangs at " +
                tf.position.ToString("F1") + ", " + best.ToString("F1") + " m from the rumour man.");
        }

        void ScaleTavernCat()
        {
            if (_tavernCat == null) return;
            Vector3 par = _tavernCat.transform.parent != null ? _tavernCat.transform.parent.lossyScale : Vector3.one;
            float sz = SizeNow;
            // Divided by the parent's world scale so her world size is SizeNow: a parent at 2 and
            // size 1 give a local scale of 0.5.
            _tavernCat.transform.localScale = new Vector3(sz / par.x, sz / par.y, sz / par.z);
        }

        /// <summary>The table's top under a point, and whether that point is on it.</summary>
        static bool TopOf(Transform table, Vector3 over, out float y)
        {
            y = 0f;
            bool hit = false;
            // The highest hit on the table's own colliders.
            foreach (var r in Physics.RaycastAll(
                new Vector3(over.x, table.position.y + 1.5f, over.z), Vector3.down, 3f,
                ~0, QueryTriggerInteraction.Ignore))
            {
                // IsChildOf is true for the table itself as well; anything else under the ray is
                // passed over.
                if (r.collider == null || !r.collider.transform.IsChildOf(table)) continue;
                if (!hit || r.point.y > y) { y = r.point.y; hit = true; }
            }
            return hit;
        }

        static bool OnTop(Transform table, Vector3 over, float top)
        {
            // Within 4 cm of the top counts as on it.
            return TopOf(table, over, out float y) && Mathf.Abs(y - top) <= 0.04f;
        }

        /// <summary>Where on the table there is room to sit: the top, and the middle of it.</summary>
        static bool TableTop(Transform table, out Vector3 mid, out float top)
        {
            // The grid is 9 × 9 points, 0.2 m apart from -0.8 to 0.8 m. The 0.81 bound keeps the
            // last point when the float sums drift past 0.8.
            top = float.MinValue;
            mid = table.position;

            // The highest surface over a grid round the table's origin, then
            // the middle of the grid points at that height.
            for (float x = -0.8f; x < 0.81f; x += 0.2f)
                for (float z = -0.8f; z < 0.81f; z += 0.2f)
                    if (TopOf(table, table.position + new Vector3(x, 0f, z), out float y) && y > top)
                        top = y;
            if (top == float.MinValue) return false;

            Vector3 sum = Vector3.zero;
            int n = 0;
            for (float x = -0.8f; x < 0.81f; x += 0.2f)
                for (float z = -0.8f; z < 0.81f; z += 0.2f)
                {
                    Vector3 o = table.position + new Vector3(x, 0f, z);
                    if (OnTop(table, o, top)) { sum += o; n++; }
                }
            // With no point at the top height, mid stays at the table's origin.
            if (n > 0) mid = sum / n;
            return true;
        }

        // What she says for herself at the tavern
        string TavernLook()
        {
            if (_fed) return Called + "\nfed, and yours\nshe will follow you to your ship";
            if (Cat != null) return Called + "\nshe got ashore somehow\nhold food and click her";
            return "A tavern cat\nhold food and click her";
        }

        // Clicked with empty hands: a note, and a quiet meow.
        void TavernStroke()
        {
            GalroLinPlugin.Note(_fed
                ? "She has eaten, and will follow you when you go aboard your ship."
                : "She looks you over, and then at your empty hands.");
            // Random.Range on ints leaves out its top value, so this picks one of cat_meow1 to
            // cat_meow8.
            var a = DogSounds.Clip("cat_meow" + UnityEngine.Random.Range(1, 9));
            // At the default volume of 0.7 the meow plays at 0.7 × 0.45 = 0.315.
            if (a != null && _tavernCat != null)
                AudioSource.PlayClipAtPoint(a, _tavernCat.transform.position,
                    Mathf.Clamp01(SoundVolume.Value) * Quiet);
        }

        /// <summary>
        /// Feeding her at the tavern makes her yours: any cat you had is gone,
        /// her belly is full, and the next ship of yours you stand on is hers.
        /// </summary>
        bool FeedAtTavern(PickupableItem held)
        {
            if (held == null) return false;
            if (_fed) { GalroLinPlugin.Note("She has eaten, and will follow you when you go aboard your ship."); return false; }

            // Worth may already have emptied a bowl by the time it returns more than 0.
            if (Worth(held, out bool whole, out ShipItem item, out string words) <= 0f) return false;

            if (Cat != null)
            {
                // The cat you had is the one you are feeding here.
                Destroy(Cat.gameObject);
                Cat = null;
            }
            Food = 100f;
            _sunk = false;
            // _hadCat is cleared along with Cat, so the next Tick does not take the destroyed cat
            // for a lost ship and put her straight back aboard.
            _hadCat = false;
            _fed = true;
            GalroLinPlugin.Note("She eats it, and looks at you as if she has decided something.\n" +
                "She will follow you when you go aboard your ship.");
            GalroLinPlugin.Log.LogInfo("GalroLin: the tavern's cat is fed; she comes aboard the next ship of yours you stand on.");
            var mr = DogSounds.Clip("cat_meow" + UnityEngine.Random.Range(1, 9));
            if (mr != null && _tavernCat != null)
                AudioSource.PlayClipAtPoint(mr, _tavernCat.transform.position,
                    Mathf.Clamp01(SoundVolume.Value) * Quiet);
            // Only whole food is destroyed; a bowl or mug stays, emptied.
            if (whole) StartCoroutine(EatenNextFrame(item));
            return whole;
        }

        /// <summary>
        /// Offer her something from your hand: anything you could eat goes in her
        /// bowl, and bigger meals fill her more. Returns true when the item is
        /// eaten whole.
        /// </summary>
        internal bool FeedAboard(PickupableItem held)
        {
            if (held == null) return false;
            if (!FeedingOn) { GalroLinPlugin.Note("She keeps herself on the ship's rats, and turns away."); return false; }
            if (Cat != null && Cat.Sheltering) { GalroLinPlugin.Note("She will not come out until the storm passes."); return false; }
            // At 97 or over she counts as full.
            if (Food >= 97f) { GalroLinPlugin.Note("She is full, and turns away."); return false; }

            float amt = Worth(held, out bool whole, out ShipItem item, out string words);
            if (amt <= 0f) return false;

            // Read before the meal, for the log.
            bool wasStarved = Starved;
            // At least three points a meal.
            Food = Mathf.Clamp(Food + Mathf.Max(3f, amt), 0f, 100f);
            GalroLinPlugin.Note(words + "\nFood " + Mathf.RoundToInt(Food) + "%");
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat is fed, " + amt.ToString("F1") + " points, food now " +
                Food.ToString("F0") + "%." + (wasStarved ? " She is up again." : ""));
            if (Cat != null) Cat.Thanks();
            if (whole) StartCoroutine(EatenNextFrame(item));
            return whole;
        }

        /// <summary>A mouse taken adds to her food.</summary>
        internal void CaughtMouse()
        {
            // A negative setting adds nothing.
            if (FeedingOn)
                Food = Mathf.Clamp(Food + Mathf.Max(0f, HuntFeeds.Value), 0f, 100f);
        }

        /// <summary>Whether what is in your hand is food, and how much it gives her: 0 when she will not have it.</summary>
        float Worth(PickupableItem held, out bool whole, out ShipItem item, out string words)
        {
            whole = false;
            words = "She eats it up.";
            item = held.GetComponent<ShipItem>();
            if (item == null) return 0f;
            if (!item.sold) { GalroLinPlugin.Note("That is not yours to give her."); return 0f; }
            var gd = held.GetComponent<Good>();
            // A mission index other than -1 marks cargo.
            if (gd != null && gd.GetMissionIndex() != -1) { GalroLinPlugin.Note("That is cargo: it is promised elsewhere."); return 0f; }

            var plugin = GalroLinPlugin.Instance;
            // With no plugin, strength is 1 and meat is 3. Strength is never below 0, and meat
            // never below 1.
            float strength = plugin != null ? Mathf.Max(0f, plugin.FeedStrength.Value) : 1f;
            float meat = plugin != null ? Mathf.Max(1f, plugin.MeatFactor.Value) : 3f;

            // Food items: by their energy, meat counting for more.
            var ration = held.GetComponent<ShipItemFood>();
            if (ration != null)
            {
                var state = item.GetComponent<FoodState>();
                if (state != null && state.spoiled > 0.9f) { GalroLinPlugin.Note("Even she will not touch that."); return 0f; }
                string nm = (item.name ?? "").ToLowerInvariant();
                // Cheese is never meat.
                bool meaty = false;
                foreach (var m in GalroLinPlugin.Meats) if (nm.Contains(m)) { meaty = true; break; }
                // Checked after the meat names, which a cheese's name can hold.
                if (nm.Contains("cheese")) meaty = false;

                // Non-meat shown as raw with an amount under 0.75 is refused; meat is taken raw.
                if (!meaty && ration.ShowRaw() && item.amount < 0.75f)
                {
                    GalroLinPlugin.Note("She sniffs it and turns away: it wants cooking.");
                    return 0f;
                }

                // A quarter of a bite's energy is the least a food counts for. An energy of 20 at
                // strength 1 gives 20, or 60 as meat with the default factor of 3. Anything below
                // 3 is raised to 3.
                float basis = Mathf.Max(ration.GetActualAndPotentialEnergy().x, ration.GetEnergyPerBite() * 0.25f);
                if (meaty) words = "She wolfs it down.";
                whole = true;
                return Mathf.Max(3f, basis * strength * (meaty ? meat : 1f));
            }

            // Bowls and soup mugs: what is in them, which she licks out.
            foreach (var mb in item.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                string kind = mb.GetType().Name;
                if (kind != "BowlItem" && kind != "SoupMug") continue;
                var fpu = mb.GetType().GetField("foodPerUnit");
                var ppu = mb.GetType().GetField("protPerUnit");
                var spoil = mb.GetType().GetField("spoil");
                if (fpu == null) continue;
                float unit = (float)fpu.GetValue(mb);
                float prot = ppu != null ? (float)ppu.GetValue(mb) : 0f;
                float spoiled = spoil != null ? (float)spoil.GetValue(mb) : 0f;
                if (item.health <= 0f || unit <= 0f) { GalroLinPlugin.Note("It is empty."); return 0f; }
                if (spoiled > 0.9f) { GalroLinPlugin.Note("Even she will not touch that."); return 0f; }
                // Protein counts by the square root of the meat factor: 2 food per unit, health 10
                // and meat 4 give 2 × 10 × 2 = 40.
                float amt = unit * item.health * strength * (prot > 0f ? Mathf.Sqrt(meat) : 1f);
                // The dish is emptied here, before the caller does anything with the result.
                item.health = 0f;
                var bot = item.GetComponent<ShipItemBottle>();
                if (bot != null) bot.UpdateLookText();
                words = "She licks it clean.";
                return Mathf.Max(3f, amt);
            }
            GalroLinPlugin.Note("She sniffs it and turns away. She wants something to eat.");
            return 0f;
        }

        // The eaten item is destroyed a frame later, once it has left your hand.
        static IEnumerator EatenNextFrame(ShipItem item)
        {
            // Waits one frame so the item has left the hand before it is destroyed.
            yield return null;
            if (item != null) item.DestroyItem();
        }

        // The save
        void FromSave(string v)
        {
            // Formats: "F" means fed at the tavern and not yet aboard. Otherwise
            // "2|ship|x|y|z|fx|fy|fz|flag", with her food as an optional tenth field that reads as
            // 100 when missing.
            if (v == "F") { _fed = true; return; }
            var p = v.Split('|');
            if (p.Length < 9 || p[0] != "2") { GalroLinPlugin.Log.LogWarning("GalroLin: a save entry for the cat I do not read: '" + v + "'."); return; }
            // Invariant culture, so the saved decimals read the same under any locale.
            Func<string, float> f = s => float.Parse(s, CultureInfo.InvariantCulture);
            Food = p.Length >= 10 && float.TryParse(p[9], NumberStyles.Float, CultureInfo.InvariantCulture, out float fd)
                ? Mathf.Clamp(fd, 0f, 100f) : 100f;
            // A bad index throws here; Update catches it, and the entry has already been dropped.
            int boatInd = int.Parse(p[1], CultureInfo.InvariantCulture);
            BoatRefs boat = null;
            // A lookup that throws leaves boat null, and she goes to your last ship instead.
            try
            {
                var so = SaveLoadManager.instance != null ? SaveLoadManager.instance.GetObject(boatInd) : null;
                // A house is tried first, then a ship.
                if (so != null) { boat = HomeRefs.For(so); if (boat == null) boat = GalroLinPlugin.BoatOf(so.transform); }
            }
            catch (Exception) { }

            // A house while scenes are still loading: try again a second later.
            if (boat is HomeRefs && GameState.loadingScenes > 0) { _pending = v; _pendingAt = Time.time + 1f; return; }

            // The ship she was aboard is not in this game: she goes aboard your
            // last ship, or back to the tavern if there is none.
            if (boat == null)
            {
                boat = GalroLinPlugin.BoatOf(GameState.lastOwnedBoat);
                GalroLinPlugin.Log.LogWarning("GalroLin: the ship the cat was saved on (number " + boatInd + ") is not in this game - " +
                    (boat != null ? "she is put aboard the " + boat.name + "." : "she is back at the tavern."));
                if (boat != null) Spawn(boat, null, null);
                return;
            }

            // "0" in the ninth field: no saved place, she picks her own.
            if (p[8] == "0")
                Spawn(boat, null, null);
            else
                Spawn(boat, new Vector3(f(p[2]), f(p[3]), f(p[4])), new Vector3(f(p[5]), f(p[6]), f(p[7])));
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat is back aboard the " + boat.name + " from the save.");
        }

        static void AfterSaveModData()
        {
            // Instance is null until Setup runs; the patches do nothing until then.
            if (Instance == null || GameState.modData == null) return;
            try
            {
                // Aboard: her place. Fed at the tavern: "F". Otherwise what
                // is still waiting to be placed, if anything.
                string v = Instance.Cat != null ? Instance.Cat.SaveString()
                    : (Instance._fed ? "F" : Instance._pending);
                // With none of these the key is removed, so an older entry cannot be read back.
                if (v != null) GameState.modData[SaveKey] = v;
                else GameState.modData.Remove(SaveKey);
            }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: writing the cat into the save - " + e.Message); }
        }

        static void BeforeLoadGame()
        {
            if (Instance == null) return;
            Instance._pending = null;
            Instance._fed = false;
            // _hadCat is cleared before she is destroyed, so the next Tick does not read her
            // removal as a lost ship.
            Instance._hadCat = false;
            Instance._sunk = false;
            Instance._spoilSeen.Clear();
            Instance._dishSeen.Clear();
            Instance.Food = 100f;
            if (Instance.Cat != null)
            {
                Destroy(Instance.Cat.gameObject);
                Instance.Cat = null;
            }
        }

        static void AfterLoadModData()
        {
            if (Instance == null || GameState.modData == null) return;
            if (GameState.modData.TryGetValue(SaveKey, out string v) && !string.IsNullOrEmpty(v))
            {
                Instance._pending = v;
                // She is placed no sooner than three seconds on, and Update also waits until the
                // game is playing and not loading.
                Instance._pendingAt = Time.time + 3f;
            }
        }
    }
}
