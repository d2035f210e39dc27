/*
 * Runs a sea bird for the player's ship. Once a second, Tick decides whether a wild booby comes to
 * an owned ship that is under way in warm open water. ComeAfterScan then looks the ship over for
 * perches and builds the GameBird and BirdFlight pair, which LateUpdate advances every frame. A
 * visit is a timed run of coming down to the player and going back up; feeding her fish or meat
 * through her look target tames her, after which her food meter drains by game time and she may
 * starve and leave. Config entries double as test switches, and Harmony patches on the game's save
 * and load keep her tries, tamed flag, food and hungry time under one mod-data key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalroLin
{
    // The booby. A wild one comes over the mod's own dice, stays if fed, and then is yours.
    internal class BirdKeeper : MonoBehaviour
    {
        /// <summary>
        /// File name of the asset bundle, looked for beside this assembly; PerchPath and FlyPath
        /// name the two prefabs inside it, and both must load or no bird is made.
        /// </summary>
        const string BundleFile = "furstbird";
        const string PerchPath = "assets/furstbird/birdperch.prefab";
        const string FlyPath = "assets/furstbird/birdfly.prefab";
        const string SaveKey = "GalroLin.bird";
        /// <summary>
        /// Turns the sea-mile settings into the game's metres: the default 40 sea miles of open
        /// water is 40 × 150 = 6000 m.
        /// </summary>
        internal const float SeaMile = 150f;      // game metres (the chart: 60 to the degree, a degree 9 km of game world)
        /// <summary>
        /// Metres per second to knots: a level speed of 2 m/s reads as about 3.9 knots, over the
        /// default 3-knot threshold for her coming.
        /// </summary>
        internal const float MsToKnots = 1.944f;
        /// <summary>
        /// None: no bird and none tamed; Visiting: a wild bird on a timed visit; Yours: tamed, with
        /// her food and perch rhythms running; Leaving: flying off, turned back to None once her
        /// flight reports gone.
        /// </summary>
        private enum Stage { None, Visiting, Yours, Leaving }

        /// <summary>
        /// Set first thing in Setup; the static Harmony patches reach the keeper's state only
        /// through it and return at once while it is null.
        /// </summary>
        internal static BirdKeeper Instance;
        /// <summary>
        /// Bound in Setup before anything else can read them, so every other member may use their
        /// Value freely.
        /// </summary>
        internal ConfigEntry<bool> Enabled, OnYards, NeedsFeeding;
        internal ConfigEntry<string> BirdName;
        internal ConfigEntry<float> BirdSize, ChanceAMinute, ComesOverKnots, LeavesUnderKnots, OpenWater,
            LandWithin, LeavesWithin, AgainMinutes, VisitMin, VisitMax, NorthOfOasis, FogAt, RainAt,
            FishMinutes, SnackMinutes, SnackFeeds, BellyDays, GoneAfterDays, LookDownWithin, WingsHeardTo, CallsHeardTo;
        internal ConfigEntry<int> TriesMax, CallVolume, WingVolume;
        /// <summary>
        /// Test switches: Update or Tick reads each one, acts, and sets it back to false so it
        /// fires once; the three Pretend switches stay on until cleared by hand.
        /// </summary>
        private ConfigEntry<bool> ResetTries, BringNow, TameNow, FishNow, SnackNow, AwayNow, EmptyBellyNow,
            PretendFog, PretendLand, PretendStorm, ShowPerches, ReadPerchesNow;
        /// <summary>
        /// Read-only views of the three pretend switches for the other bird classes of the
        /// assembly.
        /// </summary>
        internal bool ForceFog { get { return PretendFog.Value; } }
        internal bool ForceLand { get { return PretendLand.Value; } }
        internal bool ForceStorm { get { return PretendStorm.Value; } }
        /// <summary>
        /// True only while the stage is Yours.
        /// </summary>
        internal bool Tamed { get { return stage == Stage.Yours; } }
        internal string Called
        {
            // A blank or whitespace-only name falls back to "The booby"; any other name is
            // trimmed.
            get { return string.IsNullOrWhiteSpace(BirdName.Value) ? "The booby" : BirdName.Value.Trim(); }
        }

        /// <summary>
        /// Both prefabs come from LoadBundle; a null perchPrefab stops Update at its first line, so
        /// with no bundle the keeper never acts.
        /// </summary>
        private GameObject perchPrefab, flyPrefab;
        private AssetBundle bundle;

        /// <summary>
        /// The live bird, non-null from the end of ComeAfterScan until ForgetBird; world holds her
        /// surroundings on the ship in shipOf, and perches is that ship's scan.
        /// </summary>
        internal BirdFlight Bird;
        private GameBird world;
        private BoatRefs shipOf;
        private BirdPerches perches;
        /// <summary>
        /// scanning stays true while ComeAfterScan runs, so Tick starts no second scan;
        /// soundsLoaded makes the sound load happen once in the session.
        /// </summary>
        private bool scanning, soundsLoaded;
        private Stage stage = Stage.None;
        private int tries;
        /// <summary>
        /// A 0 to 100 meter; zeroHours counts the game time spent at zero and is reset whenever she
        /// has food.
        /// </summary>
        internal float Food = 100f;
        private float zeroHours;
        /// <summary>
        /// placeNext: a tamed bird read from the save appears straight on a high perch instead of
        /// flying in; inYard holds the last shipyard state so only a change acts.
        /// </summary>
        private bool placeNext, inYard;
        /// <summary>
        /// All in Time.time seconds, with -1 meaning unset. tick paces Tick; nextAt is the earliest
        /// next wild visit; rollAt spaces rolls a minute apart; fastSince and slowSince mark when
        /// speed crossed a threshold; fishAt and snackAt schedule outings; readAt spaces readings;
        /// visitStart and visitLen time a visit; nearUntil keeps her down after food is shown;
        /// moveAt blocks a new perch move.
        /// </summary>
        private float tick, nextAt, rollAt, fastSince = -1f, fishAt, snackAt, readAt, visitStart = -1f, visitLen, slowSince = -1f, nearUntil, moveAt;
        /// <summary>
        /// Which of the five visit segments she is in, 0 to 4: even means down by you, odd means up
        /// high.
        /// </summary>
        private int phase;
        /// <summary>
        /// When she was first found while the player stood on another owned ship, -1 when not.
        /// </summary>
        private float elsewhereSince = -1f;
        /// <summary>
        /// The debug spheres made by Marks, destroyed again by ClearMarks.
        /// </summary>
        private readonly List<GameObject> marks = new List<GameObject>();

        // her food board
        private bool Feeding { get { return NeedsFeeding.Value; } }
        /// <summary>
        /// Found on first use by HoldingFishOrMeat and kept from then on.
        /// </summary>
        private GoPointer pointer;
        /// <summary>
        /// The food board: built on the first Poke, shown for 15 seconds at a time, its fill bar
        /// sized by ShowFood.
        /// </summary>
        private GameObject board;
        private Transform foodFill;
        private Renderer foodFillR;
        private float boardUntil;

        /// <summary>
        /// Called once with the plugin's config file and Harmony instance: binds every setting,
        /// patches the game's save and load, then loads the bundle.
        /// </summary>
        internal void Setup(ConfigFile cfg, Harmony h)
        {
            Instance = this;
            Enabled = cfg.Bind("Bird", "A wild booby may come aboard", true,
                "Off: no bird comes, and one aboard flies off.");
            BirdName = cfg.Bind("Bird", "Name", "The booby", "What her look text and her messages call her, once she has stayed.");
            BirdSize = cfg.Bind("Bird", "Size", 1f, new ConfigDescription(
                "Against the model: at 1 she stands 55 cm and has 1.52 m of wing.", new AcceptableValueRange<float>(0.7f, 1.5f)));
            CallVolume = cfg.Bind("Bird", "Call volume (1 to 100)", 50, new ConfigDescription(
                "Her calls and cries.", new AcceptableValueRange<int>(1, 100)));
            WingVolume = cfg.Bind("Bird", "Wing volume (1 to 100)", 35, new ConfigDescription(
                "Her wingbeats.", new AcceptableValueRange<int>(1, 100)));
            WingsHeardTo = cfg.Bind("Bird", "Her wings are heard out to (m)", 25f,
                "Full within 3 m, fading to nothing at this distance, so that you hear her fly only when she is " +
                "close. Her calls carry further: see the next setting. Takes effect the next time she comes aboard.");
            CallsHeardTo = cfg.Bind("Bird", "Her calls are heard out to (m)", 60f, new ConfigDescription(
                "Full within a thirtieth of this (2 m at 60), half as loud by a seventh (8 m), a quarter by a third " +
                "(20 m), a tenth by two thirds (40 m), and nothing beyond it. Changes as you listen.",
                new AcceptableValueRange<float>(10f, 220f)));
            ChanceAMinute = cfg.Bind("Bird", "Chance a minute that she comes (percent)", 40f, new ConfigDescription(
                "High, because the dice only roll in warm open water, under way, with her tries not used up.",
                new AcceptableValueRange<float>(0f, 100f)));
            ComesOverKnots = cfg.Bind("Bird", "She comes when you sail over (knots)", 3f,
                "By the game's knots, held for a minute.");
            OpenWater = cfg.Bind("Bird", "Open water is over (sea miles from land)", 40f,
                "A sea mile is 150 m of the game's world (the chart has 60 to a degree, a degree is 9 km). 40 is 6 km.");
            NorthOfOasis = cfg.Bind("Bird", "Her waters reach north of Oasis by (degrees)", 2f,
                "Warm water: she comes only south of the chart's latitude of the port of Oasis, plus this. 90: anywhere.");
            VisitMin = cfg.Bind("Bird", "A visit lasts at least (minutes)", 10f,
                "Real minutes. Three times in it she comes down within your reach.");
            VisitMax = cfg.Bind("Bird", "A visit lasts at most (minutes)", 15f, "Real minutes.");
            // Each visit that runs its full length unfed adds one; at this count Tick stops
            // rolling for her until the tries are reset.
            TriesMax = cfg.Bind("Bird", "Tries before she stops coming", 3,
                "Visits you let pass without feeding her. Reset below, and when a bird of yours goes off hungry.");
            ResetTries = cfg.Bind("Bird", "Reset her tries now", false, "She may come again, and this switches itself off again.");
            AgainMinutes = cfg.Bind("Bird", "Before she tries again (minutes)", 30f, "Real minutes after she has flown off.");

            NeedsFeeding = cfg.Bind("Bird", "Once she stays she needs feeding", true,
                "Off: she never goes hungry.");
            BellyDays = cfg.Bind("Bird", "A full belly lasts (game days)", 14f, "From full to nothing, with no diving for herself.");
            SnackMinutes = cfg.Bind("Bird", "She dives for herself about every (minutes)", 15f,
                "Under way in calm weather, real minutes, give or take a third.");
            SnackFeeds = cfg.Bind("Bird", "A dive feeds her (percent)", 1f,
                new ConfigDescription("What each small fish adds to her food meter.", new AcceptableValueRange<float>(0f, 25f)));
            GoneAfterDays = cfg.Bind("Bird", "At no food she goes after (game days)", 2f,
                "Then she is gone one morning, gone to look for food. Her tries start again, and she may turn up again.");

            LandWithin = cfg.Bind("Bird", "She senses land within (sea miles)", 75f,
                "She wakes, paces and calls. 75 is 11 km, about where an island sinks below your horizon.");
            LeavesUnderKnots = cfg.Bind("Bird", "A visitor leaves when you slow under (knots)", 1f,
                "Near land only: see the next line. That is no try used up.");
            LeavesWithin = cfg.Bind("Bird", "A visitor leaves when slow within (sea miles of land)", 20f,
                "Becalmed further out than this, she stays. A bird who has stayed stays anywhere.");
            FogAt = cfg.Bind("Bird", "Thick fog at density", 0.015f, "The game's own fog density, where it starts showing its fog effects.");
            RainAt = cfg.Bind("Bird", "Heavy rain at strength", 0.6f, new ConfigDescription(
                "How far into the game's rain weather, 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));

            FishMinutes = cfg.Bind("Bird", "She brings a fish about every (minutes)", 25f,
                "In calm weather, aboard, not when she is hungry. Real minutes, give or take a third.");
            LookDownWithin = cfg.Bind("Bird", "She looks down at you within (m)", 5f,
                "Hanging in the air this close over your head (level distance), she bends her neck and looks at you.");
            OnYards = cfg.Bind("Bird", "She may perch on square yards", true, "Their ends, swinging with them.");

            BringNow = cfg.Bind("Testing", "Bring the bird now", false,
                "A visit starts at once, anywhere, and this switches itself off again. For testing.");
            TameNow = cfg.Bind("Testing", "Tame the bird now", false,
                "As if you had fed her, and this switches itself off again. For testing.");
            EmptyBellyNow = cfg.Bind("Testing", "Empty the bird belly now", false,
                "Her food meter goes to nothing, and this switches itself off again. For testing.");
            FishNow = cfg.Bind("Testing", "Send the bird fishing now", false, "And this switches itself off again. For testing.");
            SnackNow = cfg.Bind("Testing", "Send the bird diving for herself now", false, "And this switches itself off again. For testing.");
            AwayNow = cfg.Bind("Testing", "Send the bird away now", false,
                "Once round the ship and off, and this switches itself off again. No try used up. For testing.");
            PretendFog = cfg.Bind("Testing", "Pretend fog and hidden land for the bird", false,
                "She hangs over the bow, facing the nearest land. For testing.");
            PretendLand = cfg.Bind("Testing", "Pretend land is near for the bird", false, "She paces and calls. For testing.");
            PretendStorm = cfg.Bind("Testing", "Pretend a severe storm for the bird", false,
                "She goes to her low place and hunkers. For testing.");
            ShowPerches = cfg.Bind("Testing", "Show the bird perches", false,
                "A small ball on each place she found on the ship she is aboard: red mast top or platform, blue bow, " +
                "yellow yard, green low, white rails. For testing.");
            // Toggling the switch redraws or clears the marks at once rather than waiting for the
            // next scan.
            ShowPerches.SettingChanged += delegate { Marks(); };
            ReadPerchesNow = cfg.Bind("Testing", "Read the bird perches of every ship", false,
                "Looks over every ship in the world as she would and writes to the log what she found on each, and any " +
                "rail that does not look like one. Takes under a minute and switches itself off. Changes nothing in play.");

            // She is kept in the save as well, so reloading is a hunger test like any other.
            try
            {
                // A postfix on SaveModData writes her record into GameState.modData, a postfix on
                // LoadModData reads it back, and a prefix on LoadGame clears her first. If
                // patching fails, the failure is logged and the bird still runs, only without a
                // place in the save.
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "SaveModData"),
                    postfix: new HarmonyMethod(typeof(BirdKeeper), "AfterSaveModData"));
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadModData"),
                    postfix: new HarmonyMethod(typeof(BirdKeeper), "AfterLoadModData"));
                h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadGame"),
                    prefix: new HarmonyMethod(typeof(BirdKeeper), "BeforeLoadGame"));
            }
            catch (Exception e)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the bird's place in the save - " + e.Message);
            }
            LoadBundle();
        }

        private void LoadBundle()
        {
            // GetDirectoryName may give null; the empty string then leaves the bare file name.
            string path = Path.Combine(Path.GetDirectoryName(typeof(BirdKeeper).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no bird: the file '" + BundleFile + "' must sit beside GalroLin.dll.");
                return;
            }
            try
            {
                // A null bundle leaves both prefabs null, which the check below catches.
                bundle = AssetBundle.LoadFromFile(path);
                if (bundle != null)
                {
                    perchPrefab = bundle.LoadAsset<GameObject>(PerchPath);
                    flyPrefab = bundle.LoadAsset<GameObject>(FlyPath);
                }
            }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: the bird would not load - " + e.Message); }
            // One body alone is of no use, so both are cleared together and the keeper stays idle.
            if (perchPrefab == null || flyPrefab == null)
            {
                perchPrefab = flyPrefab = null;
                GalroLinPlugin.Log.LogWarning("GalroLin: no bird: the bundle lacks her two bodies.");
                return;
            }
            // Each material whose shader is named Standard is given the Standard shader found in
            // the running game by that name, so the bundle's materials use the game's own
            // instance; with no such shader found nothing changes.
            Shader standard = Shader.Find("Standard");
            foreach (GameObject prefab in new[] { perchPrefab, flyPrefab })
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && standard != null && m.shader != null && m.shader.name == "Standard")
                            m.shader = standard;
            GalroLinPlugin.Log.LogInfo("GalroLin: the booby is loaded.");
        }

        // The last word on where she is: after Crest's boats have been moved.
        private void LateUpdate()
        {
            // Her world and flight move only while playing and not loading. A root that has gone,
            // or any exception, drops the whole bird through ForgetBird rather than leaving her
            // half built.
            if (Bird == null) return;
            try
            {
                if (Bird.Root == null) { ForgetBird(); return; }
                if (GameState.playing && !GameState.currentlyLoading)
                {
                    world.Tick(Time.deltaTime);
                    Bird.Tick(Time.deltaTime);
                    PlaceBoard();
                }
            }
            catch (Exception e)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the bird - " + e.Message + "\n" + e.StackTrace);
                ForgetBird();
            }
        }

        /// <summary>
        /// Each frame: the test switches, then her belly, then Tick at most once a second.
        /// </summary>
        private void Update()
        {
            if (perchPrefab == null) return;
            // Clearing nextAt as well lets a roll come at the next qualifying minute rather than
            // after the again-delay.
            if (ResetTries.Value) { ResetTries.Value = false; tries = 0; nextAt = 0; GalroLinPlugin.Note("The booby's tries are reset: she may come again."); }
            if (FishNow.Value)
            {
                FishNow.Value = false;
                if (Bird != null) Bird.GoFish();
                else GalroLinPlugin.Note("There is no bird aboard.");
            }
            if (SnackNow.Value)
            {
                SnackNow.Value = false;
                if (Bird != null) Bird.GoSnack();
                else GalroLinPlugin.Note("There is no bird aboard.");
            }
            if (AwayNow.Value)
            {
                AwayNow.Value = false;
                // Only a visitor moves to Leaving; a tamed bird keeps Yours, so once her flight
                // reports gone Tick forgets her and then calls her back to the owned ship you
                // stand on.
                if (Bird != null) { if (stage == Stage.Visiting) stage = Stage.Leaving; Bird.Leave(); }
                else GalroLinPlugin.Note("There is no bird aboard.");
            }
            if (TameNow.Value)
            {
                TameNow.Value = false;
                // From a visit, Tame does the full reset; from None or Leaving the stage is set
                // directly with the same food and tries reset, and Tick then calls her to your
                // ship.
                if (stage == Stage.Visiting) { Tame(); GalroLinPlugin.Note(Called + " has stayed (testing)."); }
                else if (stage != Stage.Yours) { stage = Stage.Yours; Food = 100f; zeroHours = 0f; tries = 0; GalroLinPlugin.Note(Called + " is yours and will come to your ship (testing)."); }
            }
            if (EmptyBellyNow.Value)
            {
                EmptyBellyNow.Value = false;
                Food = 0f;
                GalroLinPlugin.Note("The booby's belly is empty (testing).");
            }
            // The switch waits until a game is running and not loading before it fires.
            if (ReadPerchesNow.Value && GameState.playing && !GameState.currentlyLoading)
            {
                ReadPerchesNow.Value = false;
                StartCoroutine(ReadEveryShip());
                GalroLinPlugin.Note("Reading the bird perches of every ship: it goes in the log.");
            }
            // Her belly, by game time.
            if (stage == Stage.Yours && Feeding && Sun.sun != null && !Sun.SunPaused())
            {
                // Real seconds scaled by the sun's timescale. A full meter empties over 24 ×
                // BellyDays of these units, with BellyDays floored at 0.05: at 14 days that is 336
                // units, losing about 0.3 each. While Food sits at zero the same units go into
                // zeroHours, which Tick compares with GoneAfterDays × 24.
                float dt = Time.deltaTime * Sun.sun.timescale;
                if (Food > 0f) { Food = Mathf.Max(0f, Food - dt * 100f / (24f * Mathf.Max(0.05f, BellyDays.Value))); zeroHours = 0f; }
                else zeroHours += dt;
            }

            // Below here runs once a second; an exception in Tick is logged, and the next second
            // tries again.
            if (Time.time < tick) return;
            tick = Time.time + 1f;
            try { Tick(); }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: the bird - " + e.Message + "\n" + e.StackTrace); }
        }

        /// <summary>
        /// The once-a-second decision, in order: the shipyard, starvation, the end of a flight,
        /// driving a bird aboard, and with no bird whether one should come. Each step returns
        /// early, so a later one never runs in the same tick as an earlier one that acted.
        /// </summary>
        private void Tick()
        {
            // In the shipyard her ship is out of the water: she flies off, and a bird of yours reads the ship afresh later.
            bool inYardNow = GameState.currentShipyard != null;
            // Acts only when the yard state changes. If the boat in the yard is her ship, a visit
            // ends with no try counted and a tamed bird leaves with placeNext cleared, so she
            // flies in rather than appearing on a perch from before.
            if (inYardNow != inYard)
            {
                inYard = inYardNow;
                if (inYardNow && Bird != null && shipOf != null && Bird.Root != null && !Bird.IsGone)
                {
                    // The boat the shipyard holds, mapped to its BoatRefs so it can be compared
                    // with her ship.
                    BoatRefs overhauled = GalroLinPlugin.BoatOf(GameState.currentShipyard.GetCurrentBoat() != null ? GameState.currentShipyard.GetCurrentBoat().transform : null);
                    if (overhauled == shipOf)
                    {
                        if (stage == Stage.Visiting) EndVisit(false);
                        else { placeNext = false; Bird.Leave(); }   // a bird of yours will read the ship afresh
                        GalroLinPlugin.Log.LogInfo("GalroLin: the " + shipOf.name + " is in the shipyard: the booby flies off and will read the ship afresh.");
                    }
                }
            }
            if (!GameState.playing || GameState.currentlyLoading) return;

            BoatRefs here = GalroLinPlugin.BoatOf(GameState.currentBoat);
            // here is null off a boat; mine also needs a walk collider and the plugin counting the
            // ship as owned.
            bool mine = here != null && here.walkCol != null && GalroLinPlugin.Owned(here);

            // She grows too thin: gone, of her own accord, on a morning.
            if (stage == Stage.Yours && Feeding && Food <= 0f && zeroHours >= GoneAfterDays.Value * 24f && IsMorning() && (Bird == null || !Bird.Flying))
            {
                GoneHungry();
                return;
            }

            // A finished flight is cleared here: a leaving visitor becomes None, while a tamed
            // bird keeps Yours and is called back below on a later tick.
            if (Bird != null && Bird.IsGone) { ForgetBird(); if (stage == Stage.Leaving) stage = Stage.None; return; }

            if (Bird != null)
            {
                WithBird(here, mine);
                return;
            }

            // With no bird, only conditions decide; testing may also bring her now.
            if (scanning) return;
            // Switched off, a pending BringNow is dropped so it does not fire when the bird is
            // switched on again.
            if (!Enabled.Value) { BringNow.Value = false; return; }
            // Restarting fastSince makes the minute of speed begin again once out of the yard.
            if (inYard) { fastSince = -1f; return; }

            if (stage == Stage.Yours)
            {
                // A tamed bird comes to any owned ship you stand on, with no roll; placeNext puts
                // her straight on a high perch after a load.
                if (mine) Come(here, placeNext);
                return;
            }

            if (BringNow.Value)
            {
                if (mine) { BringNow.Value = false; stage = Stage.Visiting; Come(here, false); return; }
                // Aboard a boat that is not yours, the switch stays on and waits; off any boat it
                // is dropped with a note.
                if (here == null) { BringNow.Value = false; GalroLinPlugin.Note("Stand aboard a ship of yours first."); }
                return;
            }

            // Gates for a wild roll: an owned ship, the again-delay passed, tries left. Failing
            // any restarts the minute of speed.
            if (!mine || Time.time < nextAt || tries >= TriesMax.Value) { fastSince = -1f; return; }

            // The roll: open water, south of the credible latitude, knots held for a minute, not in a storm.
            Rigidbody rb = here.GetComponent<Rigidbody>();
            if (rb == null) return;
            // Level speed only, so a ship's heave does not count toward knots.
            float knots = Flat(rb.velocity).magnitude * MsToKnots;
            if (knots < ComesOverKnots.Value) { fastSince = -1f; return; }
            if (fastSince < 0f) fastSince = Time.time;
            // Speed must stay over the threshold for 60 seconds unbroken, and after that a roll
            // comes at most every 60 seconds.
            if (Time.time - fastSince < 60f || Time.time < rollAt) return;
            rollAt = Time.time + 60f;   // at most once a minute; holding the wheel does not roll her a hundred times

            // The z of the globe coordinates serves as latitude; with no origin manager it reads
            // 0, which passes the warm test whenever the limit is 0 or more.
            float lat = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.GetGlobeCoords(here.transform).z : 0f;
            float limit = LatLimit();
            // distanceToLand is in metres: at the default 40 sea miles she needs 6000 m or more.
            bool open = GameState.distanceToLand >= OpenWater.Value * SeaMile;
            bool warm = lat <= limit;
            bool calm = !GameBird.Storming;
            // The dice roll only when every condition holds, so at the default 40 percent a
            // qualifying minute brings her four times in ten.
            bool roll = open && warm && calm && UnityEngine.Random.value * 100f < ChanceAMinute.Value;
            if (GalroLinPlugin.Instance != null && GalroLinPlugin.Instance.LogReadings.Value)
                GalroLinPlugin.Log.LogInfo("GalroLin readings: the bird's chance - " + knots.ToString("F1") + " knots, " +
                    (GameState.distanceToLand / SeaMile).ToString("F0") + " sea miles from land, latitude " + lat.ToString("F1") +
                    " against " + limit.ToString("F1") + ", tries " + tries + " of " + TriesMax.Value +
                    ", " + (roll ? "she comes" : !open ? "not open water" : !warm ? "not warm" : !calm ? "foul weather" : "not this minute") + ".");
            if (roll) { stage = Stage.Visiting; Come(here, false); }
        }

        /// <summary>
        /// Game local time from 5 to 9 inclusive; with no sun the time reads as 12, which is not
        /// morning, and an exception counts as morning.
        /// </summary>
        private bool IsMorning()
        {
            try
            {
                float t = Sun.sun != null ? Sun.sun.localTime : 12f;
                return t >= 5f && t <= 9f;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// The latitude of the first port whose name contains "oasis" in any case, plus the
        /// setting. With no such port, or on any error, 30 is used: 32 at the default 2.
        /// </summary>
        private float LatLimit()
        {
            float oasis = 30f;
            try
            {
                if (Port.ports != null && FloatingOriginManager.instance != null)
                    foreach (Port p in Port.ports)
                    {
                        if (p == null) continue;
                        string n = p.GetPortName() ?? "";
                        if (n.IndexOf("oasis", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            oasis = FloatingOriginManager.instance.GetGlobeCoords(p.transform).z;
                            break;
                        }
                    }
            }
            catch (Exception) { }
            return oasis + NorthOfOasis.Value;
        }

        /// <summary>
        /// Gathers the readings both stages need and hands them to the stage's own tick; a leaving
        /// bird gets only the readings log. Switched off, she flies; a tamed bird keeps Yours and
        /// comes back when the switch is turned on again.
        /// </summary>
        private void WithBird(BoatRefs here, bool mine)
        {
            if (!Enabled.Value) { if (stage != Stage.Yours) stage = Stage.Leaving; Bird.Leave(); return; }
            if (shipOf == null) { ForgetBird(); return; }
            // Sunk is read from a BoatDamage on the ship or a parent of it; with neither, she
            // counts as afloat.
            BoatDamage hull = shipOf.GetComponent<BoatDamage>();
            if (hull == null) hull = shipOf.GetComponentInParent<BoatDamage>();
            bool sunk = hull != null && hull.sunk;
            bool aboard = here == shipOf;
            // Distance from the observer mirror to her ship, or 0 with no mirror, which keeps the
            // 300 m test in VisitTick from ending a visit.
            float away = Refs.observerMirror != null ? Vector3.Distance(Refs.observerMirror.transform.position, shipOf.transform.position) : 0f;
            float knots = world.Knots;

            if (stage == Stage.Visiting)
            {
                VisitTick(sunk, aboard, away, knots);
            }
            else if (stage == Stage.Yours)
            {
                YoursTick(here, mine, sunk, aboard);
            }

            if (GalroLinPlugin.Instance != null && GalroLinPlugin.Instance.LogReadings.Value && Time.time >= readAt)
            {
                // Readings are logged at most every 15 seconds, and only when the plugin's
                // readings setting is on.
                readAt = Time.time + 15f;
                GalroLinPlugin.Log.LogInfo("GalroLin readings: the bird, " + stage + ", is " + Bird.Doing +
                    (Bird.PerchNow != null ? " (last perch " + Bird.PerchNow.Name + ")" : "") + "; food " + Food.ToString("F0") + ", tries " + tries +
                    "; " + knots.ToString("F1") + " knots, land " + (world.LandMeters / SeaMile).ToString("F0") + " sea miles, fog " +
                    RenderSettings.fogDensity.ToString("F4") + ", rain " + GameState.rainIntensity.ToString("F2") + ", " +
                    GameBird.WeatherName + " " + GameBird.WeatherLerp.ToString("F2") +
                    ", near " + world.LandNear + ", hidden " + world.HiddenLand + ", severe " + world.Severe + ".");
            }
        }

        // While she is only visiting: once she has flown in, three goes down to you and two up.
        private void VisitTick(bool sunk, bool aboard, float fromShip, float knots)
        {
            // Both are needed: under the leave speed and within the leave distance of land.
            // Becalmed further out, she stays.
            bool slow = knots < LeavesUnderKnots.Value && GameState.distanceToLand < LeavesWithin.Value * SeaMile;
            if (slow)
            {
                if (slowSince < 0) slowSince = Time.time;
            }
            else slowSince = -1f;
            // The visit ends with no try counted when the ship is sunk, when you are off her ship
            // and more than 300 m from it, in severe weather or a storm, or after more than 6
            // seconds of slowness near land.
            if (sunk || (!aboard && fromShip > 300f || (world.Severe || GameBird.Storming || (slow && Time.time - slowSince > 6f))))
            {
                EndVisit(false);
                return;
            }
            // visitStart stays -1, and nothing is timed, until she first stops flying; the visit's
            // length is drawn then.
            if (Bird.Flying && visitStart < 0) return;      // she is still coming in
            if (visitStart < 0)
            {
                visitStart = Time.time;
                // Min and max are put in order, so swapped settings still make a range: 15 and 10
                // draw from 10 to 15 minutes, 600 to 900 seconds.
                visitLen = UnityEngine.Random.Range(Mathf.Min(VisitMin.Value, VisitMax.Value), Mathf.Max(VisitMin.Value, VisitMax.Value)) * 60f;
                phase = 0;
                GalroLinPlugin.Log.LogInfo("GalroLin: a wild booby has landed by you (" + Bird.PerchNow.Name + "), for " + (visitLen / 60f).ToString("F0") + " minutes; try " + (tries + 1) + " of " + TriesMax.Value + ".");
            }
            // The floor of 1 keeps a zero length from dividing by zero.
            float frac = (Time.time - visitStart) / Mathf.Max(1f, visitLen);
            if (frac >= 1f)
            {
                // A visit that runs its whole length unfed costs a try and the full wait.
                tries++;
                EndVisit(true);
                return;
            }
            // Fractions of the visit: to 0.28 down, to 0.36 up, to 0.64 down, to 0.72 up, then
            // down to the end. In a 600 s visit she goes up at 168 s, down at 216 s, up at 384 s
            // and down at 432 s. phase starts at 0, so the first down segment makes no move: she
            // has just come in near you.
            int want = frac < 0.28f ? 0 : frac < 0.36f ? 1 : frac < 0.64f ? 2 : frac < 0.72f ? 3 : 4;   // down, up, down, up, down
            if (want != phase)
            {
                phase = want;
                // Odd segments send her up, even ones bring her down.
                if (want % 2 == 1) GoUp(); else ComeDown();
                return;
            }
            // While up, she still comes down to what you are holding.
            if (want % 2 == 1 && HoldingFishOrMeat() && Time.time >= moveAt) ComeDown();
        }

        /// <summary>
        /// aTry is true only when the visit ran its length. The wait is AgainMinutes, floored at 1
        /// minute, halved when no try was used: at 30 minutes, 1800 s after a try and 900 s
        /// otherwise.
        /// </summary>
        private void EndVisit(bool aTry)
        {
            stage = Stage.Leaving;
            visitStart = -1;
            float back = Mathf.Max(1f, AgainMinutes.Value) * 60f;
            nextAt = Time.time + (aTry ? back : back * 0.5f);
            if (aTry)
            {
                GalroLinPlugin.Note(tries >= TriesMax.Value ? "The booby flies off, and something tells you she will not try again." : "The booby flies off through the rigging. She may try you again.");
                GalroLinPlugin.Log.LogInfo("GalroLin: the booby was not fed; try " + tries + " of " + TriesMax.Value + " used.");
            }
            Bird.Leave();
        }

        private void ComeDown()
        {
            // moveAt is set even when no perch is found, so no retry comes for 20 seconds.
            moveAt = Time.time + 20f;
            BirdPerch p = world.NearYou();
            if (p != null) Bird.GoTo(p);
        }

        private void GoUp()
        {
            moveAt = Time.time + 20f;
            // With no perch scan she stays where she is.
            BirdPerch p = perches != null ? perches.AHigh() : null;
            if (p != null) Bird.GoTo(p);
        }

        // While she is yours: her rhythms on her own ship.
        private void YoursTick(BoatRefs here, bool mine, bool sunk, bool aboard)
        {
            // On another ship of yours, after a while she is let go here and comes over to that one.
            if (mine && !aboard && !sunk)
            {
                // After 20 seconds on another owned ship she is dropped without a flight; on the
                // next tick, with stage still Yours, Tick calls Come for the ship you stand on,
                // and placeNext false makes her fly in.
                if (elsewhereSince < 0) elsewhereSince = Time.time;
                if (Time.time - elsewhereSince > 20f) { elsewhereSince = -1f; ForgetBird(); placeNext = false; }
                return;
            }
            elsewhereSince = -1f;
            // A sunk ship sends her off, but she stays Yours.
            if (sunk) { Bird.Leave(); return; }
            // Not aboard her ship: nothing more for her to do.
            if (!aboard) return;
            bool calm = world.Calm;
            // fed is always true with feeding switched off.
            bool fed = !Feeding || Food > 0f;
            // Each outing is rescheduled only when it fires, so a missed moment waits for the next
            // tick that is calm and perched; a hungry bird does not fish.
            if (calm && Bird.IsPerched && fed && Time.time >= fishAt) { fishAt = NextIn(FishMinutes.Value); Bird.GoFish(); }
            // Under way in calm weather she also dives for the odd small fish for herself.
            if (calm && Bird.IsPerched && world.Knots >= 1f && Time.time >= snackAt) { snackAt = NextIn(SnackMinutes.Value); Bird.GoSnack(); }
            // Severe weather, land near or hidden land leave her where she is: no perch changes
            // are driven from here then.
            if (!Bird.IsPerched || world.Severe || world.LandNear || world.HiddenLand) return;
            // Down when you are holding fish or meat, or when she is hungry; back up once neither holds.
            // A held bite is an invitation that lasts a minute or two, so walking about does not keep her
            // down (or bring her back up) over every step.
            bool calledDown = HoldingFishOrMeat() || (Feeding && Food < 35f);
            bool down = Bird.PerchNow != null && Bird.PerchNow.WithinReach;
            // Every tick she is called down pushes nearUntil 90 seconds on, so she goes up only 90
            // s after the last call and not within 20 s of her last move.
            if (calledDown) nearUntil = Time.time + 90f;
            if (calledDown && !down && Time.time >= moveAt) ComeDown();
            else if (!calledDown && down && Time.time >= nearUntil && Time.time >= moveAt) GoUp();
        }

        private float NextIn(float minutes)
        {
            // Minutes floored at 0.5, then spread from 67% to 133%: 25 minutes gives 1005 to 1995
            // seconds from now.
            float secs = Mathf.Max(0.5f, minutes) * 60f;
            return Time.time + UnityEngine.Random.Range(secs * 0.67f, secs * 1.33f);
        }

        // A dive of hers has caught a small fish.
        internal void Snacked()
        {
            // A negative setting counts as 0, and the meter stops at 100; with feeding off nothing
            // changes.
            if (Feeding) Food = Mathf.Clamp(Food + Mathf.Max(0f, SnackFeeds.Value), 0f, 100f);
        }

        /// <summary>
        /// Removes the bird and starts again as if none had come: tries, food and hunger reset, and
        /// a wild one may roll after AgainMinutes.
        /// </summary>
        private void GoneHungry()
        {
            GalroLinPlugin.Note(Called + " is gone. She has gone to look for food.");
            GalroLinPlugin.Log.LogInfo("GalroLin: the booby went hungry for " + (zeroHours / 24f).ToString("F1") + " game days and is gone; her tries start again.");
            ForgetBird();
            stage = Stage.None;
            tries = 0;
            Food = 100f;
            zeroHours = 0f;
            nextAt = Time.time + Mathf.Max(1f, AgainMinutes.Value) * 60f;
        }

        // She looks the boat over first, then comes to it.
        private void Come(BoatRefs boat, bool placed)
        {
            // scanning and shipOf are set before the coroutine starts, so Tick cannot call Come
            // again during the scan.
            scanning = true;
            shipOf = boat;
            fastSince = -1f;
            placeNext = false;
            visitStart = -1f;
            StartCoroutine(ComeAfterScan(boat, placed));
        }

        // Testing readout: every ship in the world, what the bird would find on each, in the log. Changes nothing in play.
        private IEnumerator ReadEveryShip()
        {
            // Each ship's scan is stepped by hand inside a try, because C# allows no yield inside
            // a try with a catch; one failing ship is logged and the rest go on.
            BoatRefs[] ships = FindObjectsOfType<BoatRefs>();
            GalroLinPlugin.Log.LogInfo("GalroLin perch readout: " + ships.Length + " ship(s) in the world, reading each in turn.");
            foreach (BoatRefs boat in ships)
            {
                if (boat == null || boat.walkCol == null) continue;
                string name = boat.name.Replace("(Clone)", "").Trim();
                BirdPerches scan = new BirdPerches(boat, OnYards.Value);
                IEnumerator e = scan.Find();
                bool errored = false;
                while (true)
                {
                    bool more;
                    try { more = e.MoveNext(); }
                    catch (Exception ex) { GalroLinPlugin.Log.LogWarning("GalroLin perch readout, " + name + ": " + ex.Message); errored = true; break; }
                    if (!more) break;
                    yield return e.Current;
                }
                if (!errored)
                {
                    string report;
                    // With no perches found, the stats line is logged instead of the full report.
                    try { report = scan.All.Count > 0 ? scan.Report() : scan.Stats; }
                    catch (Exception ex) { report = ex.Message; }
                    GalroLinPlugin.Log.LogInfo("GalroLin perch readout, " + name + ": " + report + ".");
                    // One frame between ships, as well as the frames the scan itself yields.
                    yield return null;
                }
            }
            GalroLinPlugin.Log.LogInfo("GalroLin perch readout: done.");
        }

        private IEnumerator ComeAfterScan(BoatRefs boat, bool placed)
        {
            // Her sounds, loaded once.
            if (!soundsLoaded && GalroLinPlugin.Instance != null) { soundsLoaded = true; GalroLinPlugin.Instance.StartCoroutine(DogSounds.LoadBird()); }
            BirdPerches found = new BirdPerches(boat, OnYards.Value);
            IEnumerator scan = found.Find();
            while (true)
            {
                bool more;
                // Stepped by hand as in the readout. A failing scan clears scanning and drops a
                // visitor back to None; a tamed bird keeps Yours and is tried again on a later
                // tick.
                try { more = scan.MoveNext(); }
                catch (Exception e)
                {
                    GalroLinPlugin.Log.LogWarning("GalroLin: the bird, looking over the ship - " + e.Message + "\n" + e.StackTrace);
                    scanning = false;
                    if (stage == Stage.Visiting) stage = Stage.None;
                    yield break;
                }
                if (!more) break;
                yield return scan.Current;
            }
            scanning = false;
            // If the ship is gone or in a shipyard once the scan ends, no bird is made and a
            // visitor's stage is dropped.
            if (boat == null || GameState.currentShipyard != null) { if (stage == Stage.Visiting) stage = Stage.None; yield break; }
            perches = found;
            GalroLinPlugin.Log.LogInfo("GalroLin: the bird has looked over the " + boat.name + " - " + found.Stats + ".");
            // No perches and no deck spots: a visitor is dropped, and the next wild roll is put
            // 600 seconds off.
            if (found.All.Count == 0 && found.DeckSpots.Count == 0) { GalroLinPlugin.Log.LogWarning("GalroLin: nowhere for the bird to stand on the " + boat.name + "."); if (stage == Stage.Visiting) stage = Stage.None; nextAt = Time.time + 600f; yield break; }

            // The world is made first, then the bird with it, then world.Bird is set; her voice
            // and look target attach to the new body. Size is clamped to the setting's own 0.7 to
            // 1.5 range.
            world = new GameBird(this, boat, found);
            Bird = new BirdFlight(perchPrefab, flyPrefab, world, Mathf.Clamp(BirdSize.Value, 0.7f, 1.5f));
            world.Bird = Bird;
            world.Voice(Bird.Root.gameObject);
            AddLook();
            // A bird from the save is placed on a high perch at once; a visitor flies in toward
            // the perch nearest you; a tamed bird otherwise arrives with no target given.
            if (placed) { Bird.PlaceOn(found.AHigh()); GalroLinPlugin.Log.LogInfo("GalroLin: the booby is back aboard the " + boat.name + " from the save."); }
            else if (stage == Stage.Visiting) { Bird.Arrive(world.NearYou()); GalroLinPlugin.Note("A booby is coming in from astern."); }
            else Bird.Arrive(null);
            // Her outings are scheduled from her arrival, and no perch move is driven for 30
            // seconds.
            fishAt = NextIn(FishMinutes.Value);
            snackAt = NextIn(SnackMinutes.Value);
            moveAt = Time.time + 30f;
            Marks();
        }

        // ---------------------------------------------------------- food
        // Fish and meats, by the plugin's list; never cheese.
        private static bool IsFishOrMeat(string name)
        {
            // The lower-cased name is matched by substring against GalroLinPlugin.Meats; a name
            // with "cheese" in it is refused first, even if it also holds a meat word.
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("cheese")) return false;
            foreach (string m in GalroLinPlugin.Meats) if (n.Contains(m)) return true;
            return false;
        }

        // Whether what you hold in your hand is food, and fish or meat.
        internal bool HoldingFishOrMeat()
        {
            if (pointer == null) pointer = UnityEngine.Object.FindObjectOfType<GoPointer>();
            if (pointer == null) return false;
            PickupableItem held = pointer.GetHeldItem();
            // Needs a ShipItemFood component as well as a fish or meat name.
            return held != null && held.GetComponent<ShipItemFood>() != null && IsFishOrMeat(held.name);
        }

        /// <summary>
        /// The item-click handler of her look target; true only when she eats. The checks run in
        /// order: a ShipItem, bought, not mission cargo, food that is fish or meat, not over 0.9
        /// spoiled, and for a tamed bird a meter under 97. Each refusal gives its own note.
        /// </summary>
        private bool Offer(PickupableItem held)
        {
            if (held == null || Bird == null) return false;
            ShipItem item = held.GetComponent<ShipItem>();
            ShipItemFood food = held.GetComponent<ShipItemFood>();
            if (item == null) return false;
            if (!item.sold) { GalroLinPlugin.Note("That is not yours to give her."); return false; }
            Good cargo = held.GetComponent<Good>();
            // A mission index of -1 means the good is tied to no mission.
            if (cargo != null && cargo.GetMissionIndex() != -1) { GalroLinPlugin.Note("That is cargo: it is promised elsewhere."); return false; }
            if (food == null || !IsFishOrMeat(item.name)) { GalroLinPlugin.Note("She turns her bill away. She wants fish or meat."); return false; }
            FoodState spoil = item.GetComponent<FoodState>();
            if (spoil != null && spoil.spoiled > 0.9f) { GalroLinPlugin.Note("Even she will not touch that."); return false; }
            if (stage == Stage.Yours && Feeding && Food >= 97f) { GalroLinPlugin.Note("She is full, and turns away."); return false; }

            GalroLinPlugin plugin = GalroLinPlugin.Instance;
            float feedStrength = plugin != null ? Mathf.Max(0f, plugin.FeedStrength.Value) : 1f;
            float meatFactor = plugin != null ? Mathf.Max(1f, plugin.MeatFactor.Value) : 3f;
            // The larger of the food's actual energy and a quarter of its energy per bite, times
            // feed strength and meat factor (floored at 1), never under 3. Energy 10 at strength 1
            // and factor 3 gives 30 points, so a meter at 50 goes to 80. A visitor does not use
            // the points: Tame fills her to 100.
            float points = Mathf.Max(3f, Mathf.Max(food.GetActualAndPotentialEnergy().x, food.GetEnergyPerBite() * 0.25f) * feedStrength * meatFactor);
            if (stage == Stage.Visiting)
            {
                Tame();
                GalroLinPlugin.Note("She takes it, swallows it whole and looks at you as if she has decided something.\nThe booby has stayed.");
            }
            else
            {
                Food = Mathf.Clamp(Food + points, 0f, 100f);
                zeroHours = 0f;
                GalroLinPlugin.Note("She swallows it whole.\nFood " + Mathf.RoundToInt(Food) + "%");
                ShowFood();
            }
            GalroLinPlugin.Log.LogInfo("GalroLin: the booby is fed, " + points.ToString("F1") + " points, food now " + Food.ToString("F0") + "%.");
            Bird.Fed();
            StartCoroutine(EatenNextFrame(item));
            return true;
        }

        // The held thing must have been let go before it is gone.
        private static IEnumerator EatenNextFrame(ShipItem item)
        {
            // One frame later, after the held item has been let go.
            yield return null;
            if (item != null) item.DestroyItem();
        }

        /// <summary>
        /// A full meter, no hunger and no tries; the visit timing stops, and nearUntil 120 seconds
        /// ahead keeps her down by you for two minutes before YoursTick may send her up.
        /// </summary>
        private void Tame()
        {
            stage = Stage.Yours;
            Food = 100f;
            zeroHours = 0f;
            tries = 0;
            visitStart = -1f;
            nearUntil = Time.time + 120f;
            GalroLinPlugin.Log.LogInfo("GalroLin: the wild booby has stayed.");
        }

        // The look target, out on her, on the world button layer.
        private void AddLook()
        {
            // A trigger box on the world-button layer, a child of her perch body, for looking at
            // and clicking her; its renderer is switched off so only the collider counts. The
            // box's size is in the perch body's local units.
            GameObject g = new GameObject("look at her");
            g.transform.SetParent(Bird.PerchBody.transform, false);
            g.layer = GalroLinPlugin.WorldButtonLayer();
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>().enabled = false;
            BoxCollider box = g.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.28f, 0f);
            box.size = new Vector3(0.26f, 0.56f, 0.62f);
            DogButton button = g.AddComponent<DogButton>();
            // Hover shows LookText, an empty-handed click runs Poke, and a click with an item runs
            // Offer.
            button.look = LookText;
            button.click = Poke;
            button.itemClick = Offer;
        }

        private string LookText()
        {
            if (stage != Stage.Yours) return "A wild booby\nhold out a slice of fish or meat and click her";
            bool hungry = Feeding && Food <= 0f;
            // Status order: starving first, then the storm, then land; otherwise at home.
            return Called + "\n" +
                (hungry ? "starving - she will leave you" : world != null && world.Severe ? "riding out the storm" : world != null && world.LandNear ? "she senses land" : "at home on your ship") +
                (Feeding ? ", food " + Mathf.RoundToInt(Food) + "%" : "") + "\nclick for her food";
        }

        /// <summary>
        /// A click with empty hands. A wild bird, or a tamed one with feeding off, only begs;
        /// otherwise the click toggles the food board, and showing it lasts 15 seconds.
        /// </summary>
        private void Poke()
        {
            if (stage != Stage.Yours) { GalroLinPlugin.Note("She looks you over, and then at your empty hands."); Bird.Beg(); return; }
            if (!Feeding) { Bird.Beg(); return; }    // the kind one: no board, just a nudge
            if (board != null && board.activeSelf) { board.SetActive(false); return; }
            if (board == null) BuildBoard();
            board.SetActive(true);
            boardUntil = Time.time + 15f;
            ShowFood();
            PlaceBoard();
            Bird.Beg();
        }

        private void BuildBoard()
        {
            // The board is a child of her root and is built once: a plate, a label and two bars,
            // with the fill kept for ShowFood.
            board = new GameObject("her food");
            board.transform.SetParent(Bird.Root, false);
            Font font = GalroLinPlugin.GameFont();
            Material textMat = GalroLinPlugin.TextMat(font);

            {
                GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The plate's collider is a trigger on the button layer, so looking at it shows
                // the food text.
                plate.GetComponent<BoxCollider>().isTrigger = true;
                plate.name = "plate";
                plate.layer = GalroLinPlugin.WorldButtonLayer();
                plate.transform.SetParent(board.transform, false);
                plate.transform.localScale = new Vector3(0.30f, 0.08f, 0.012f);
                plate.GetComponent<MeshRenderer>().sharedMaterial = GalroLinPlugin.Plain(new Color(0.78f, 0.72f, 0.58f), 0.08f);
                plate.AddComponent<DogButton>().look = () => "Food " + Mathf.RoundToInt(Food) + "%: hold out fish or meat and click her";
            }
            {
                GameObject txt = new GameObject("label");
                txt.transform.SetParent(board.transform, false);
                txt.transform.localPosition = new Vector3(0f, 0.016f, -0.0075f);
                TextMesh tm = txt.AddComponent<TextMesh>();
                tm.text = "Food";
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontSize = 48;
                tm.characterSize = 0.0085f;
                tm.color = new Color(0.06f, 0.05f, 0.04f);
                if (font != null)
                {
                    tm.font = font;
                    if (textMat != null) txt.GetComponent<MeshRenderer>().sharedMaterial = textMat;
                }
            }
            Func<string, Material, Vector3, Vector3, Transform> bar = (nm, m, at, size) =>
            {
                GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The bars have no collider, so only the plate answers looks.
                UnityEngine.Object.DestroyImmediate(b.GetComponent<Collider>());
                b.name = nm;
                b.transform.SetParent(board.transform, false);
                b.transform.localPosition = at;
                b.transform.localScale = size;
                b.GetComponent<MeshRenderer>().sharedMaterial = m;
                return b.transform;
            };
            bar("food bar", GalroLinPlugin.Plain(new Color(0.22f, 0.18f, 0.13f), 0.05f), new Vector3(0f, -0.018f, -0.0065f), new Vector3(0.26f, 0.024f, 0.002f));
            // The fill sits 2 mm in front of the dark bar (z -0.0085 against -0.0065) and is 0.01
            // narrower.
            foodFill = bar("food fill", GalroLinPlugin.Plain(new Color(0.42f, 0.50f, 0.22f), 0.05f), new Vector3(0f, -0.018f, -0.0085f), new Vector3(0.25f, 0.016f, 0.002f));
            foodFillR = foodFill.GetComponent<Renderer>();
        }

        private void ShowFood()
        {
            if (foodFill == null) return;
            float f = Mathf.Clamp01(Food / 100f);
            float w = 0.25f;
            // Scaled from 0.25 wide and moved so its left edge stays put: at 40% food the width is
            // 0.1 and the centre -0.125 + 0.05 = -0.075. A minimum of 0.001 keeps the scale from
            // reaching zero; under 25% the fill turns red.
            foodFill.localScale = new Vector3(Mathf.Max(0.001f, w * f), 0.016f, 0.002f);
            foodFill.localPosition = new Vector3(-w * 0.5f + w * f * 0.5f, -0.018f, -0.0085f);
            if (foodFillR != null) foodFillR.sharedMaterial.color = f < 0.25f ? new Color(0.55f, 0.16f, 0.10f) : new Color(0.42f, 0.50f, 0.22f);
        }

        // Over her and to her side, facing your camera.
        private void PlaceBoard()
        {
            // Called each LateUpdate. The board is hidden after 15 seconds, while she flies, or
            // when the camera is over 6 m from her.
            if (board == null || !board.activeSelf) return;
            Camera cam = Camera.main;
            Transform body = Bird.Root;
            if (cam == null || Time.time > boardUntil || Bird.Flying || Vector3.Distance(cam.transform.position, body.position) > 6f)
            { board.SetActive(false); return; }
            Vector3 toCam = cam.transform.position - body.position;
            toCam.y = 0f;
            // The level direction to the camera, or her forward when the camera stands straight
            // over her.
            Vector3 outward = toCam.sqrMagnitude > 0.0001f ? toCam.normalized : body.forward;
            Vector3 right = Vector3.Cross(Vector3.up, outward);
            // 0.6 m above her, 0.12 m toward the camera and 0.30 m to its right.
            board.transform.position = body.position + Vector3.up * 0.6f + outward * 0.12f + right * 0.30f;
            // Forward points from the camera to the board, the way a TextMesh reads the right way
            // round.
            Vector3 face = board.transform.position - cam.transform.position;
            if (face.sqrMagnitude > 0.0001f)
                board.transform.rotation = Quaternion.LookRotation(face, Vector3.up);
            ShowFood();
        }

        private void ForgetBird()
        {
            // Destroys her body and drops every reference tied to her and her ship. The stage is
            // left alone; each caller sets it.
            if (Bird != null) { try { Bird.Destroy(); } catch (Exception) { } }
            Bird = null;
            world = null;
            shipOf = null;
            perches = null;
            board = null;
            foodFill = null;
            foodFillR = null;
            visitStart = -1;
            ClearMarks();
        }

        private void ClearMarks()
        {
            foreach (GameObject g in marks) if (g != null) UnityEngine.Object.Destroy(g);
            marks.Clear();
        }

        /// <summary>
        /// One 14 cm sphere for each perch, parented to the perch's own transform; the scale is
        /// divided by that transform's world scale so the sphere shows 14 cm however it is scaled.
        /// </summary>
        private void Marks()
        {
            ClearMarks();
            if (!ShowPerches.Value || perches == null) return;
            foreach (BirdPerch p in perches.All)
            {
                GameObject m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.DestroyImmediate(m.GetComponent<Collider>());
                m.name = "bird perch mark";
                m.transform.SetParent(p.Parent, false);
                m.transform.localPosition = p.Local;
                Vector3 ps = p.Parent.lossyScale;
                m.transform.localScale = new Vector3(0.14f / ps.x, 0.14f / ps.y, 0.14f / ps.z);
                m.GetComponent<Renderer>().material.color =
                    p.Kind == PerchKind.Mast || p.Kind == PerchKind.Platform ? Color.red : p.Kind == PerchKind.Bow ? Color.blue :
                    p.Kind == PerchKind.Yard ? Color.yellow : p.Kind == PerchKind.Low ? Color.green : Color.white;
                marks.Add(m);
            }
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Written as "2|tries|tamed|food|zeroHours" in invariant culture with up to three
        /// decimals: tamed at 62.5 food with no hunger gives "2|0|1|62.5|0". A wild bird with no
        /// tries used writes nothing and removes any older entry.
        /// </summary>
        private static void AfterSaveModData()
        {
            if (Instance == null || GameState.modData == null) return;
            try
            {
                bool yours = Instance.stage == Stage.Yours;
                if (!yours && Instance.tries == 0) { GameState.modData.Remove(SaveKey); return; }
                Func<float, string> f = (float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
                GameState.modData[SaveKey] = "2|" + Instance.tries.ToString(CultureInfo.InvariantCulture) + "|" +
                    (yours ? "1" : "0") + "|" + f(Instance.Food) + "|" + f(Instance.zeroHours);
            }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: writing the bird into the save - " + e.Message); }
        }

        // Game start: whatever of hers was ours, before anything moves.
        private static void BeforeLoadGame()
        {
            // Everything of hers is cleared, coroutines including a running scan are stopped, and
            // the next wild roll is free to come at once.
            if (Instance == null) return;
            Instance.StopAllCoroutines();
            Instance.scanning = false;
            Instance.ForgetBird();
            Instance.stage = Stage.None;
            Instance.tries = 0;
            Instance.Food = 100f;
            Instance.zeroHours = 0f;
            Instance.placeNext = false;
            Instance.inYard = false;
            Instance.nextAt = 0f;
            Instance.fastSince = -1f;
        }

        /// <summary>
        /// The entry is read only when it has five or more fields and the first is "2". A tamed
        /// flag sets placeNext so she appears aboard the first owned ship you stand on. On a parse
        /// error the fields already read stay set, and the error is logged.
        /// </summary>
        private static void AfterLoadModData()
        {
            if (Instance == null || GameState.modData == null) return;
            if (!GameState.modData.TryGetValue(SaveKey, out string data) || string.IsNullOrEmpty(data)) return;
            try
            {
                string[] p = data.Split('|');
                if (p.Length < 5 || p[0] != "2")
                {
                    GalroLinPlugin.Log.LogWarning("GalroLin: a save entry for the bird I do not read: '" + data + "'.");
                    return;
                }
                Instance.tries = int.Parse(p[1], CultureInfo.InvariantCulture);
                Instance.Food = float.Parse(p[3], CultureInfo.InvariantCulture);
                Instance.zeroHours = float.Parse(p[4], CultureInfo.InvariantCulture);
                if (p[2] == "1") { Instance.stage = Stage.Yours; Instance.placeNext = true; }
            }
            catch (Exception e) { GalroLinPlugin.Log.LogWarning("GalroLin: reading the bird from the save - " + e.Message); }
        }
    }
}
