/*
 * Runs the shepherd as a BepInEx plugin: Awake binds every setting, hooks the game's save and load
 * through Harmony (and the pirate plugin's plunder and nerve methods when their types exist),
 * loads the dog, puppy, kennel and hut models from an asset bundle and paints the coat from a
 * parts map. Update then drives the play: coat repaints, placing a saved dog once the game is
 * ready, the testing switches, the Here key, hunger and growing up, plus a one-second dog tick for
 * pirate alerts and a three-second breeder tick that builds the keeper's stall once his island is
 * loaded. The single Dog, her Food, BoughtDay and sleep spots live on this one Instance; they are
 * written to the save's mod data on save and come back as a pending string that Update turns into
 * a dog through Spawn. Buying, feeding and the plunder cuts all read that same state, and the
 * static helpers at the end serve other classes with boats, ownership, notices, text materials and
 * a button layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroLin
{
    /// <summary>
    /// The shepherd: bought from the keeper on Bone Isle, she lives aboard a ship of yours
    /// (or in a home of yours), follows your commands, needs feeding, grows up from a puppy,
    /// minds the weather and, with Dangerous Waters, stands against boarding pirates.
    /// </summary>
    [BepInPlugin(Guid, "GalroLin", Version)]
    [BepInDependency("com.brinley.dangerouswaters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ClimateGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class GalroLinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid doubles as the Harmony instance id in Awake, so every patch this plugin and its cat
        /// and bird keepers make shares one owner.
        /// </summary>
        public const string Guid = "com.brinley.galrolin";
        public const string Version = "0.9.6";
        private const string ClimateGuid = "com.tarrow.climate";
        private const string DefaultName = "Your shepherd";

        /// <summary>
        /// Set first thing in Awake; the static save, load and plunder hooks reach the plugin's
        /// state only through it and return at once while it is null.
        /// </summary>
        internal static GalroLinPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Mod-data keys: the dog's save string and her sleep spots sit under separate keys, and
        /// AfterSaveModData removes a key when it has nothing to write under it.
        /// </summary>
        private const string SaveKey = "GalroLin.dog";
        private const string SpotsKey = "GalroLin.spots";
        private const string BundleFile = "galrolin";
        private const string PrefabPath = "assets/galrolin/aestrinshepherd.prefab";
        private const string PartsPath = "assets/galrolin/aestrinshepherd_parts.png";
        private const string PuppyPrefabPath = "assets/galrolin/puppyshepherd.prefab";
        private const string PuppyPartsPath = "assets/galrolin/puppyshepherd_parts.png";
        private const string KennelPath = "assets/galrolin/kennel.prefab";
        private const string HutPath = "assets/galrolin/keeperhut.prefab";

        /// <summary>
        /// Used as an index into PlayerGold.currency by Pay and as the currency number given to
        /// CoinName.
        /// </summary>
        internal const int Crowns = 2;

        internal ConfigEntry<int> Price;
        internal ConfigEntry<float> BreederEast;
        internal ConfigEntry<float> BreederNorth;
        internal ConfigEntry<float> BreederTurn;
        internal ConfigEntry<string> DogName;
        internal ConfigEntry<float> WalkSpeed;
        internal ConfigEntry<float> FollowDistance;
        internal ConfigEntry<float> DogSize;
        private ConfigEntry<Color>[] _coatColours;
        internal ConfigEntry<int> ItemsSaved;
        internal ConfigEntry<int> CoinSavedPercent;
        internal ConfigEntry<bool> GiveDogNow;
        internal ConfigEntry<bool> ShowRoute;
        internal ConfigEntry<bool> CallHereNow;
        internal ConfigEntry<bool> NeedsFeeding;
        internal ConfigEntry<bool> ReactToWeather;
        internal ConfigEntry<bool> LogReadings;
        internal ConfigEntry<bool> EmptyBellyNow;
        internal ConfigEntry<bool> LogLaunches;
        internal ConfigEntry<bool> ReadEveryShipNow;
        internal ConfigEntry<KeyboardShortcut> HereKey;
        internal ConfigEntry<float> HomeRadius;
        internal ConfigEntry<float> PantVolume;
        internal ConfigEntry<float> PantRange;
        internal ConfigEntry<float> TrotSpeed;
        internal ConfigEntry<float> TrotDistance;
        internal ConfigEntry<float> StayPerDay;
        internal ConfigEntry<float> WakeHour;
        internal ConfigEntry<float> BellyDays;
        internal ConfigEntry<float> FeedStrength;
        internal ConfigEntry<float> MeatFactor;
        internal ConfigEntry<float> RoughDegrees;
        internal ConfigEntry<float> ShelterDegrees;
        internal ConfigEntry<float> StormStrength;
        internal ConfigEntry<float> ScentRange;
        internal ConfigEntry<float> ExtraNervePercent;
        internal ConfigEntry<float> SoundVolume;
        internal ConfigEntry<float> LeftAloneMinutes;
        internal ConfigEntry<int> PretendWeather;
        internal ConfigEntry<int> PretendPirate;
        internal ConfigEntry<int> PretendAge;
        internal ConfigEntry<bool> StartsPuppy;
        internal ConfigEntry<float> PuppySize;

        /// <summary>
        /// The top growth step: Phase returns 0 to 4 while she grows and this value once grown, and
        /// GrowSteps holds one entry for each of those six steps.
        /// </summary>
        private const int FullGrown = 5;

        private ConfigEntry<int> _climateYear;
        private bool _climateLooked;
        private Type _nerveType;
        private PropertyInfo _nerveShocked;
        private bool _hadDog;
        private Command _lastCmd;
        private AssetBundle _bundle;

        /// <summary>
        /// Prefab is the one model the plugin cannot do without: Update returns at once while it is
        /// null, and Spawn refuses to make a dog.
        /// </summary>
        internal GameObject Prefab;
        internal GameObject PuppyPrefab;
        internal GameObject KennelPrefab;
        internal GameObject HutPrefab;
        internal GameObject BreederRoot;

        /// <summary>
        /// Set by any coat colour change; Update repaints when it is set, at most once every 0.25
        /// seconds of real time, using _coatAt as the earliest next repaint.
        /// </summary>
        private bool _coatDirty;
        private float _coatAt;

        internal GameObject BreederDog;
        internal GameObject BreederMan;
        internal ShepherdDog Dog;

        /// <summary>
        /// A save string not yet turned into a dog; Update tries it once Time.time reaches
        /// _pendingAt, and AfterSaveModData writes it back unchanged if a save happens first.
        /// </summary>
        private string _pending;
        private float _pendingAt;
        private float _tick;
        private float _breederTick;
        private GameObject _breederScen;
        private bool _breederBuilt;
        /// <summary>
        /// Decided once in the TakePlunder prefix and read by the cargo and gold prefixes, so a
        /// boarding is judged by whether she guarded when it began, not by what changes during it.
        /// </summary>
        private bool _guardThisBoarding;
        private bool _wasInYard;
        private Type _pirateType;
        private PropertyInfo _pirateState;

        private static bool _textHook;
        private static Font _font;

        /// <summary>
        /// -1 means the day she was bought is unknown; AgeDays then reports -1, and Phase,
        /// StayMinutesNow and PuppyModelNow treat her as full grown.
        /// </summary>
        internal int BoughtDay = -1;
        /// <summary>
        /// Share of her full size she is drawn at now; SizeNow is FullSize times this, and GrowUp
        /// eases it toward the value for her current step.
        /// </summary>
        internal float Growth = 1f;
        /// <summary>
        /// The step she was last seen at; Spawn sets it from Phase, and GrowUp compares Phase
        /// against it to log a new step and announce growth.
        /// </summary>
        private int _phase = FullGrown;
        /// <summary>
        /// 0 to 100, drained in Update and refilled by Fill; at 0 with feeding on she is Starved,
        /// which also zeroes her pirate alert in DogTick.
        /// </summary>
        internal float Food = 100f;
        /// <summary>
        /// Sleep spots keyed by the SaveableObject sceneIndex of her ship or home, the same number
        /// the save uses, so a spot stays tied to its place across save and load.
        /// </summary>
        private readonly Dictionary<int, Vector3> _spots = new Dictionary<int, Vector3>();
        private readonly List<CoatPaint> _coats = new List<CoatPaint>();
        /// <summary>
        /// Starts far in the past so the first buy click is always more than 8 seconds after the
        /// last ask and only states the price.
        /// </summary>
        private float _buyAskedAt = -100f;

        /// <summary>
        /// Colours for parts 8, 9 and 10 of the parts map; PaintCoat uses them as they stand and no
        /// setting changes them.
        /// </summary>
        private static readonly Color32[] FixedParts = new Color32[]
        {
            new Color32(168, 92, 100, 255),
            new Color32(70, 32, 38, 255),
            new Color32(236, 230, 214, 255)
        };
        /// <summary>
        /// For part n, the part it fades toward over its 16 steps: parts 0 to 2 fade toward part 2,
        /// parts 3 to 6 toward part 0, and parts 7 to 11 toward themselves, which keeps them flat;
        /// any part past the table's end also fades toward itself.
        /// </summary>
        private static readonly int[] SecondPart = new int[] { 2, 2, 2, 0, 0, 0, 0, 7, 8, 9, 10, 11 };
        /// <summary>
        /// Fraction of the way from her bought size to full size at each step; with the bought size
        /// 0.45, GrowthAt gives 0.45, 0.55, 0.65, 0.75, 0.90 and 1.0 for steps 0 to 5.
        /// </summary>
        private static readonly float[] GrowSteps = new float[] { 0f, 0.18181819f, 0.36363637f, 0.54545456f, 0.8181818f, 1f };
        /// <summary>
        /// One phrase for each step below FullGrown; once the phase reaches the array's length,
        /// AgeWords returns an empty string and GrowUp says she is full grown.
        /// </summary>
        private static readonly string[] PhaseWords = new string[] { "a puppy", "a young pup", "a big pup", "half grown", "nearly grown" };
        /// <summary>
        /// Searched as substrings of the lower-cased item name in FeedFood: any match counts as
        /// meat, unless the name also holds "cheese".
        /// </summary>
        internal static readonly string[] Meats = new string[] { "pork", "lamb", "chicken", "sausage", "beef", "mutton", "goat", "salted", "meat", "fish", "blackfin", "bubbler", "eel", "albacore", "salmon", "shimmertail", "snapper", "trout", "tuna" };
        /// <summary>
        /// One material per font, shared by every caller of TextMat and kept in step with its
        /// font's atlas by the textureRebuilt hook.
        /// </summary>
        private static readonly Dictionary<Font, Material> _textMats = new Dictionary<Font, Material>();
        /// <summary>
        /// -1 until WorldButtonLayer keeps a layer found on the mooring button.
        /// </summary>
        private static int _worldBtnLayer = -1;

        internal bool FeedingOn
        {
            // False while the setting is not yet bound, so early callers see feeding as off.
            get { return NeedsFeeding != null && NeedsFeeding.Value; }
        }

        internal bool Starved
        {
            get { return FeedingOn && Food <= 0f; }
        }

        /// <summary>
        /// Binds every setting before anything can read it, then adds the launch recorder, patches
        /// save and load, loads the bundle, and only after that adds the cat and bird keepers,
        /// which are given the same config file and Harmony instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Price = Config.Bind("Breeder", "Price in Aestrin Crowns", 400, "What the keeper of the Bone Isle light asks for a shepherd.");
            BreederEast = Config.Bind("Breeder", "Keeper place east of his mark (m)", 0f, "He stands on the flat ground south of Bone Isle's lighthouse, by the kennel gate. Moves him, his puppy and his sign this far east (minus: west). Seen within a few seconds if you are there.");
            BreederNorth = Config.Bind("Breeder", "Keeper place north of his mark (m)", 0f, "And this far north (minus: south).");
            BreederTurn = Config.Bind("Breeder", "Breeder turn (degrees)", 0f, "Turns him, his puppy and his sign about where they stand.");
            // Any change to the keeper's place drops the built stall; with _breederBuilt false and
            // the scenery unchanged, BreederTick builds it again at the new place within its
            // 3-second tick.
            EventHandler rebuildBreeder = (s, e) =>
            {
                _breederBuilt = false;
                if (BreederRoot != null)
                {
                    UnityEngine.Object.Destroy(BreederRoot);
                    BreederRoot = null;
                }
            };
            BreederEast.SettingChanged += rebuildBreeder;
            BreederNorth.SettingChanged += rebuildBreeder;
            BreederTurn.SettingChanged += rebuildBreeder;

            DogName = Config.Bind("Dog", "Name", DefaultName, "What her look text and her messages call her.");
            WalkSpeed = Config.Bind("Dog", "Walk speed (m per s)", 0.8f, "How fast she walks the deck after you.");
            FollowDistance = Config.Bind("Dog", "Follow distance (m)", 1.4f, "How close she comes when she follows you.");
            TrotSpeed = Config.Bind("Dog", "Trot speed (m per s)", 1.45f, "How fast she trots to catch up.");
            TrotDistance = Config.Bind("Dog", "Trot when farther than (m)", 5f, "Further from you than this, she trots.");
            StayPerDay = Config.Bind("Dog", "Stay minutes for each day of age", 1f, new ConfigDescription("Told Stay, she holds her spot this many minutes for each game day of her age, up to her full age, with you aboard: at 1, a minute at a day old and 92 minutes full grown in a 92-day year. Then she gets bored and goes her own way. You can call her at any time, and she holds it for as long as you are off the ship.", new AcceptableValueRange<float>(0.1f, 10f)));
            PantVolume = Config.Bind("Dog", "Panting volume", 0.25f, new ConfigDescription("Her panting, as a share of her Sound volume. Changes as you listen. (0.9.6: 0.25, as Brinley set it by ear in Block 6b)", new AcceptableValueRange<float>(0f, 1f)));
            PantRange = Config.Bind("Dog", "Panting heard out to (m)", 10f, new ConfigDescription("Beyond this far from her you do not hear her pant. Her other sounds carry further. Changes as you listen.", new AcceptableValueRange<float>(5f, 45f)));
            WakeHour = Config.Bind("Dog", "Sunrise she wakes at (hour)", 6f, "Told Sleep, she gets up at this hour of the day.");
            HereKey = Config.Bind("Dog", "Here key", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt), "Here: on a ship of yours, makes it her home ship and brings her to you, wherever she was. Let go of the walk keys when you press it: a key held with it stops it. Set it to nothing if you want no key.");
            CallHereNow = Config.Bind("Dog", "Here now", false, "The same as the Here key, as a switch: she comes to the ship of yours you are on. It switches itself off again.");
            HomeRadius = Config.Bind("Home", "Her run of the property (m)", 20f, new ConfigDescription("Press Here in a home you own, and the dog and the cat live there instead of on a ship. They walk the house and the ground this far round it, and go with you no further. Takes effect the next time they are called home.", new AcceptableValueRange<float>(8f, 35f)));

            NeedsFeeding = Config.Bind("Food", "She needs feeding", true, "Off: she never goes hungry.");
            BellyDays = Config.Bind("Food", "A full belly lasts (game days)", 2f, "From full to starving. Starving, she stays asleep and does nothing for you until she is fed.");
            FeedStrength = Config.Bind("Food", "Feed strength", 1f, "How much of her meter food fills: 1 = what the food is worth to you, as points of 100.");
            MeatFactor = Config.Bind("Food", "Meat is worth", 3f, "Meat and fish fill her this many times what the same food value of anything else would.");

            ReactToWeather = Config.Bind("Weather", "She reacts to the weather", true, "Off: she takes no notice of the sea or storms.");
            RoughDegrees = Config.Bind("Weather", "Rough seas at roll or pitch (degrees)", 15f, "The ship rolling or pitching this far (or heeling, under sail), or a storm at the strength below: she braces, low in the lion pose, and walks crouched, and the cat hides. Ordinary waves do not count: they are used to them.");
            StormStrength = Config.Bind("Weather", "Storm strength for shelter (0 to 1)", 0.5f, "How deep into the game's storm weather you must be before she braces and pants and the cat hides. With the ship rolling or pitching as far as the setting below, she runs for shelter too.");
            ShelterDegrees = Config.Bind("Weather", "Storm shelter at roll or pitch (degrees)", 20f, "And the ship must be rolling or pitching this far. At anchor in a calm corner of a storm she stays put.");

            DogSize = Config.Bind("Dog", "Size", 1.18f, new ConfigDescription("Her size full grown, against the model: 1 = the model as made, 1.18 = 18 percent bigger. Her puppy size is a share of this.", new AcceptableValueRange<float>(0.8f, 1.3f)));
            // Size, puppy start and puppy size all feed SizeNow and BreederSize, so each change
            // reapplies both sizes at once through ApplySize.
            DogSize.SettingChanged += (s, e) => ApplySize();
            StartsPuppy = Config.Bind("Growing up", "She starts as a puppy", true, "On: bought a puppy, she grows in steps, has the puppy model for the first two thirds of a year, and is full grown a year after you bought her, by the Climate mod's year (92 days without Climate). Off: every shepherd is full grown from the day you buy her.");
            StartsPuppy.SettingChanged += (s, e) => ApplySize();
            PuppySize = Config.Bind("Growing up", "Size when bought (share of full grown)", 0.45f, new ConfigDescription("0.45 = 45 percent of her full grown size when you buy her; then 60, 75 and 90 percent, and all of it at a year. A smaller start spreads the steps out.", new AcceptableValueRange<float>(0.3f, 1f)));
            PuppySize.SettingChanged += (s, e) => ApplySize();

            // Binds one coat colour, stored as an opaque colour, and only marks the coat dirty
            // when it changes, leaving the repaint to Update's debounce.
            Func<string, int, int, int, string, ConfigEntry<Color>> coat = (key, r, g, b, what) =>
            {
                ConfigEntry<Color> entry = Config.Bind("Coat colours", key, (Color)new Color32((byte)r, (byte)g, (byte)b, 255), what);
                entry.SettingChanged += (s, e) => _coatDirty = true;
                return entry;
            };
            // The order is read by index in PaintCoat: 0 main coat, 1 dark markings, 2 light
            // patches, 3 nose and eye frame, 4 eyes.
            _coatColours = new ConfigEntry<Color>[]
            {
                coat("Coat", 190, 160, 100, "The main colour of her coat."),
                coat("Dark markings", 94, 80, 52, "The stripes, the ticks, the face mask and the ears. Set the three coat colours the same for a solid colour dog."),
                coat("Light patches", 222, 210, 174, "The belly and the diamond on her chest."),
                coat("Nose and eye frame", 20, 16, 14, "The nose and the frame round each eye."),
                coat("Eyes", 248, 204, 24, "The square eyes.")
            };

            ItemsSaved = Config.Bind("Pirates", "Items she saves from boarders", 1, "With Dangerous Waters: boarding pirates carry off this many fewer items while she is aboard your ship, once she is full grown.");
            CoinSavedPercent = Config.Bind("Pirates", "Share of the coin she saves (percent)", 50, "With Dangerous Waters: and they take this much less of your coin, once she is full grown.");
            ScentRange = Config.Bind("Pirates", "She scents a pirate at (m)", 1000f, "With Dangerous Waters: a pirate closing inside this range wakes her and puts her on alert. Pirates appear about 800 m off.");
            ExtraNervePercent = Config.Bind("Pirates", "Extra nerve loss while she stands by you (percent)", 15f, "With Dangerous Waters: while the pirate is alongside and she stands by you, every blow to its nerve costs it this much more, once she is full grown.");

            SoundVolume = Config.Bind("Dog", "Sound volume", 0.8f, new ConfigDescription("All her sounds, from the Sounds folder beside the DLL.", new AcceptableValueRange<float>(0f, 1f)));
            LeftAloneMinutes = Config.Bind("Dog", "Calls for you after (minutes alone)", 20f, new ConfigDescription("With you off her ship this long, she howls for you (a puppy whines) every minute or two until you come back, heard up to 150 m away. Not when she is told to sleep or has gone to bed. 0 = she never does.", new AcceptableValueRange<float>(0f, 240f)));

            GiveDogNow = Config.Bind("Testing", "Give me a shepherd now", false, "Puts a shepherd aboard your ship at once, free, and switches itself off again. For testing.");
            ShowRoute = Config.Bind("Testing", "Show her route", false, "Draws a thin yellow line along the deck where she means to walk when she follows you. For testing her deck map.");
            LogReadings = Config.Bind("Testing", "Log her readings", false, "Every 5 seconds writes to the log what she reads of the sea and what she is doing. For setting the weather numbers.");
            EmptyBellyNow = Config.Bind("Testing", "Empty her belly now", false, "Starves her at once and switches itself off again. For testing feeding.");
            PretendWeather = Config.Bind("Testing", "Pretend weather", 0, new ConfigDescription("0 the real weather, 1 rough seas, 2 a severe storm. For testing.", new AcceptableValueRange<int>(0, 2)));
            PretendPirate = Config.Bind("Testing", "Pretend pirate stage", 0, new ConfigDescription("0 the real pirates, 1 sentry, 2 aggression, 3 defender, facing off the bow. For testing.", new AcceptableValueRange<int>(0, 3)));
            PretendAge = Config.Bind("Testing", "Pretend age (game days)", -1, new ConfigDescription("-1 her real age. Any other number: she is that many days old and that size, even a dog from an old save. For testing the steps.", new AcceptableValueRange<int>(-1, 400)));
            LogLaunches = Config.Bind("Testing", "Log ship launches", true, "Writes to the log what the ship you are on did at each world shift (one line) and whenever she shoots up out of the water (a few seconds of her height, the sea and what she touched). Changes nothing in play.");
            ReadEveryShipNow = Config.Bind("Testing", "Read the stairs of every ship", false, "Reads the stairs of every ship in the world and writes them to the log: the flights found, any turned down and why, and any decks left cut off. Takes under a minute and switches itself off. Changes nothing in play.");

            // The launch recorder lives on this plugin's own game object, so it runs for as long
            // as the plugin does and checks its own setting each physics step.
            gameObject.AddComponent<LaunchWatch>();

            // One Harmony instance, named by Guid, patches the game here and in
            // PatchDangerousWaters, and is handed on to the cat and bird keepers.
            Harmony harmony = new Harmony(Guid);
            // A postfix after SaveModData writes her into the mod data, a postfix after
            // LoadModData reads her back as a pending string, and a prefix before LoadGame clears
            // the previous game's dog first.
            Patch(harmony, typeof(SaveLoadManager), "SaveModData", null, "AfterSaveModData");
            Patch(harmony, typeof(SaveLoadManager), "LoadModData", null, "AfterLoadModData");
            Patch(harmony, typeof(SaveLoadManager), "LoadGame", "BeforeLoadGame", null);
            PatchDangerousWaters(harmony);

            // Without the bundle Prefab stays null, so Update returns at its first check and no
            // dog, breeder or Here key runs.
            LoadBundle();

            gameObject.AddComponent<CatKeeper>().Setup(Config, harmony);
            gameObject.AddComponent<BirdKeeper>().Setup(Config, harmony);

            // The ready line flags a failed dog load so it stands out beside the earlier errors.
            Logger.LogInfo("GalroLin " + Version + ": ready" + (Prefab != null ? "" : " - BUT THE DOG DID NOT LOAD (see above)") + ".");
        }

        /// <summary>
        /// Patches one method found by name, using static methods of this class, also named, as
        /// prefix and postfix, either of which may be null; a missing method or a failing patch is
        /// logged and skipped so loading carries on.
        /// </summary>
        private void Patch(Harmony harmony, Type type, string method, string prefix, string postfix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, method);
                if (original == null)
                {
                    Logger.LogWarning("GalroLin: " + type.Name + "." + method + " not found - not patched.");
                    return;
                }
                harmony.Patch(original,
                    prefix != null ? new HarmonyMethod(typeof(GalroLinPlugin), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(GalroLinPlugin), postfix) : null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GalroLin: patching " + type.Name + "." + method + " - " + ex.Message);
            }
        }

        private void LoadBundle()
        {
            // Looks beside the plugin's own DLL; the empty-string fallback keeps Path.Combine from
            // being given a null directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(GalroLinPlugin).Assembly.Location) ?? "", BundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError("GalroLin: NO BUNDLE - the file 'galrolin' must sit beside GalroLin.dll, at " + path + ".");
                return;
            }
            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception ex)
            {
                Logger.LogError("GalroLin: the bundle would not open - " + ex.Message);
            }
            // Reached both when LoadFromFile threw and when it returned null, so either failure
            // ends here with no models loaded.
            if (_bundle == null)
            {
                Logger.LogError("GalroLin: the bundle opened as nothing (built with the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }

            // The grown dog is required: if it fails, the method returns before the puppy, kennel
            // and hut are loaded and before any coat is painted.
            try
            {
                Prefab = _bundle.LoadAsset<GameObject>(PrefabPath);
            }
            catch (Exception ex)
            {
                Logger.LogError("GalroLin: the dog would not load - " + ex.Message);
            }
            if (Prefab == null)
            {
                Logger.LogError("GalroLin: the bundle holds no 'assets/galrolin/aestrinshepherd.prefab'.");
                return;
            }

            try
            {
                PuppyPrefab = _bundle.LoadAsset<GameObject>(PuppyPrefabPath);
            }
            catch (Exception ex)
            {
                Logger.LogError("GalroLin: the puppy would not load - " + ex.Message);
            }
            // A missing puppy only warns: PuppyModelNow, ModelNow and PupForSale fall back to the
            // grown prefab whenever PuppyPrefab is null.
            if (PuppyPrefab == null)
            {
                Logger.LogWarning("GalroLin: the bundle holds no puppy model - she has the grown shape from the start.");
            }

            // The kennel and hut load together, so a throw on the kennel leaves the hut unloaded
            // too; the later code checks each for null.
            try
            {
                KennelPrefab = _bundle.LoadAsset<GameObject>(KennelPath);
                HutPrefab = _bundle.LoadAsset<GameObject>(HutPath);
            }
            catch (Exception ex)
            {
                Logger.LogError("GalroLin: the kennel or the hut would not load - " + ex.Message);
            }

            // The bundle's materials come with their own copy of Standard: swap in the game's.
            Shader standard = Shader.Find("Standard");
            foreach (GameObject model in new GameObject[] { Prefab, PuppyPrefab, KennelPrefab, HutPrefab })
            {
                // Models that failed to load give an empty array, so the shader swap skips them
                // without a null check inside the loop.
                Renderer[] renderers = model != null ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                foreach (Renderer renderer in renderers)
                {
                    foreach (Material mat in renderer.sharedMaterials)
                    {
                        if (mat != null && standard != null && mat.shader != null && mat.shader.name == "Standard")
                        {
                            mat.shader = standard;
                        }
                    }
                }
            }

            // Prefab is known not to be null here; only its skinned renderer and mesh may be
            // missing, which the log reports.
            SkinnedMeshRenderer skin = Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            string meshWords;
            if (skin == null || skin.sharedMesh == null)
            {
                meshWords = "no skinned mesh!";
            }
            else
            {
                meshWords = skin.sharedMesh.vertexCount.ToString() + " verts, " + skin.sharedMesh.blendShapeCount.ToString() + " face shapes";
            }
            Logger.LogInfo("GalroLin: the Aestrin Shepherd is loaded - " + meshWords + ".");

            // A throw here leaves the models with their bundled textures; _coats may still hold
            // the maps read before it, which later repaints will then colour.
            try
            {
                LoadParts(skin, PartsPath);
                if (PuppyPrefab != null)
                {
                    LoadParts(PuppyPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true), PuppyPartsPath);
                }
                PaintCoat();
            }
            catch (Exception ex)
            {
                Logger.LogError("GalroLin: the coat's colours - " + ex.Message + " (she keeps the default coat)");
            }
        }

        /// <summary>
        /// Reads a parts map into one byte per texel, the first byte of each texel, and keeps the
        /// renderer's shared material to receive the painted texture. The bytes per texel come from
        /// the raw size: a 256 by 256 map of 262144 bytes gives 4, so raw[i * 4] is texel i's first
        /// channel.
        /// </summary>
        private void LoadParts(SkinnedMeshRenderer skin, string path)
        {
            CoatPaint paint = new CoatPaint { Mat = skin != null ? skin.sharedMaterial : null };
            Texture2D parts = _bundle.LoadAsset<Texture2D>(path);
            // With no skinned renderer or no map the model is skipped; nothing is added to _coats
            // for it, so PaintCoat never touches that material.
            if (paint.Mat == null || parts == null)
            {
                Logger.LogWarning("GalroLin: no parts map '" + path + "' in the bundle - that model keeps its default coat, the F1 colours do nothing on it.");
                return;
            }
            paint.W = parts.width;
            paint.H = parts.height;
            byte[] raw = parts.GetRawTextureData();
            int stride = raw.Length / (paint.W * paint.H);
            paint.Idx = new byte[paint.W * paint.H];
            for (int i = 0; i < paint.Idx.Length; i++)
            {
                paint.Idx[i] = raw[i * stride];
            }
            // The source map is unloaded once its codes are copied; later repaints work only from
            // Idx.
            Resources.UnloadAsset(parts);
            _coats.Add(paint);
            Logger.LogInfo("GalroLin: her coat is painted from the F1 colours (" + path + ", " + paint.W.ToString() + " x " + paint.H.ToString() + ", parts format " + stride.ToString() + " byte(s) a texel).");
        }

        /// <summary>
        /// Builds a 256-colour ramp from the settings and maps each stored code through it into a
        /// texture: a code's high four bits pick the part and its low four bits the step, so code
        /// 35 is part 2 at step 3.
        /// </summary>
        private void PaintCoat()
        {
            // Nothing to paint when no parts map was read; the models keep their bundled coats.
            if (_coats.Count == 0)
            {
                return;
            }

            // One colour for each part number in the parts map.
            Color32[] parts = new Color32[16];
            // Reads coat setting k with its alpha forced to 1.
            Func<int, Color32> setting = k =>
            {
                Color colour = _coatColours[k].Value;
                colour.a = 1f;
                return colour;
            };
            Color32 main = setting(0);
            Color32 dark = setting(1);
            Color32 light = setting(2);
            // Parts 1 and 2 both get the dark colour and parts 0 and 6 the main one; parts 4 and 5
            // get the dark colour moved 15 percent of the way toward the main one, and parts 12 to
            // 15 keep the default Color32 value.
            parts[0] = main;
            parts[1] = dark;
            parts[2] = dark;
            parts[3] = light;
            parts[6] = main;
            parts[4] = parts[5] = Color32.Lerp(dark, main, 0.15f);
            parts[7] = setting(3);
            parts[8] = FixedParts[0];
            parts[9] = FixedParts[1];
            parts[10] = FixedParts[2];
            parts[11] = setting(4);

            // Each part fades in 16 steps toward its second part.
            Color32[] ramp = new Color32[256];
            for (int part = 0; part < 16; part++)
            {
                Color32 from = parts[part];
                Color32 to = part < SecondPart.Length ? parts[SecondPart[part]] : from;
                for (int step = 0; step < 16; step++)
                {
                    ramp[part * 16 + step] = new Color32(
                        (byte)((from.r * (15 - step) + to.r * step + 7) / 15),
                        (byte)((from.g * (15 - step) + to.g * step + 7) / 15),
                        (byte)((from.b * (15 - step) + to.b * step + 7) / 15),
                        255);
                }
            }

            foreach (CoatPaint paint in _coats)
            {
                // The pixel buffer is made once per map and reused by every repaint.
                if (paint.Px == null)
                {
                    paint.Px = new Color32[paint.Idx.Length];
                }
                for (int i = 0; i < paint.Idx.Length; i++)
                {
                    paint.Px[i] = ramp[paint.Idx[i]];
                }
                // Each map gets its texture once: mipmapped, clamped, and left readable by
                // Apply(true, false), so later repaints can write into the same texture again.
                bool fresh = paint.Tex == null;
                if (fresh)
                {
                    paint.Tex = new Texture2D(paint.W, paint.H, TextureFormat.RGBA32, true, false)
                    {
                        name = "Aestrin Shepherd coat",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        anisoLevel = 4
                    };
                }
                paint.Tex.SetPixels32(paint.Px);
                paint.Tex.Apply(true, false);
                // On the first paint only, the shared material is pointed at the new texture,
                // which recolours every dog made from that prefab; its tint goes white so the
                // painted colours show unchanged, and the bundle's own texture is unloaded.
                if (fresh)
                {
                    Texture old = paint.Mat.mainTexture;
                    paint.Mat.mainTexture = paint.Tex;
                    paint.Mat.color = Color.white;
                    if (old != null && old != paint.Tex)
                    {
                        Resources.UnloadAsset(old);
                    }
                }
            }
        }

        /// <summary>
        /// A blank or whitespace-only name falls back to the default; any other name is trimmed.
        /// </summary>
        internal string Called
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DogName.Value))
                {
                    return DogName.Value.Trim();
                }
                return DefaultName;
            }
        }

        /// <summary>
        /// The lower-case form for use inside a sentence when no name is set.
        /// </summary>
        private string CalledMid
        {
            get { return Called == DefaultName ? "your shepherd" : Called; }
        }

        /// <summary>
        /// Clamped to the setting's own range in case the config file holds a value outside it.
        /// </summary>
        private float FullSize
        {
            get { return Mathf.Clamp(DogSize.Value, 0.8f, 1.3f); }
        }

        internal float SizeNow
        {
            get { return FullSize * Growth; }
        }

        /// <summary>
        /// The keeper's puppy is always shown at the step-0 size, e.g. 1.18 * 0.45 = 0.531 with the
        /// default settings.
        /// </summary>
        internal float BreederSize
        {
            get { return FullSize * GrowthAt(0); }
        }

        internal float GrownSize
        {
            get { return FullSize; }
        }

        /// <summary>
        /// Pushes the current sizes to her and to the keeper's puppy; either may be absent.
        /// </summary>
        private void ApplySize()
        {
            if (Dog != null)
            {
                Dog.ApplySize(SizeNow);
            }
            if (BreederDog != null)
            {
                BreederDog.transform.localScale = Vector3.one * BreederSize;
            }
        }

        /// <summary>
        /// Looks up the climate plugin's "Days In A Year" setting only on the first read and keeps
        /// the entry itself, so later changes to that setting are still seen. Without it the year
        /// is 92 days, and it is never shorter than 4.
        /// </summary>
        internal int YearDays
        {
            get
            {
                if (!_climateLooked)
                {
                    _climateLooked = true;
                    try
                    {
                        PluginInfo climate;
                        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ClimateGuid, out climate) && climate.Instance != null)
                        {
                            climate.Instance.Config.TryGetEntry("Settings", "Days In A Year", out _climateYear);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("GalroLin: reading the Climate mod's year - " + ex.Message);
                    }
                    Logger.LogInfo("GalroLin: her first year is " + (_climateYear != null ? _climateYear.Value.ToString() + " days, by the Climate mod." : "92 days (no Climate mod's year found)."));
                }
                if (_climateYear == null)
                {
                    return 92;
                }
                return Mathf.Max(4, _climateYear.Value);
            }
        }

        /// <summary>
        /// A pretended age of 0 or more wins; otherwise days since purchase, never below 0, or -1
        /// when BoughtDay is unknown.
        /// </summary>
        internal int AgeDays
        {
            get
            {
                if (PretendAge.Value >= 0)
                {
                    return PretendAge.Value;
                }
                if (BoughtDay >= 0)
                {
                    return Mathf.Max(0, GameState.day - BoughtDay);
                }
                return -1;
            }
        }

        /// <summary>
        /// Minutes she holds a Stay: her age in days, at least 1 and at most a year, times the
        /// setting. At 1 per day and 10 days old that is 10 minutes; with puppies off or her age
        /// unknown it is a full year's worth, and never less than 0.1.
        /// </summary>
        internal float StayMinutesNow
        {
            get
            {
                int age = AgeDays;
                int year = YearDays;
                float days = (!StartsPuppy.Value || age < 0) ? year : Mathf.Clamp(age, 1, year);
                return Mathf.Max(0.1f, days * StayPerDay.Value);
            }
        }

        /// <summary>
        /// Day she leaves the puppy model and reaches step 3: two thirds of the year rounded, so 61
        /// in a 92-day year.
        /// </summary>
        private int SwitchDay
        {
            get { return Mathf.RoundToInt(YearDays * 2f / 3f); }
        }

        /// <summary>
        /// In a 92-day year: days 0 to 20 give step 0, 21 to 40 step 1, 41 to 60 step 2, 61 to 68
        /// step 3, 69 to 91 step 4, and 92 on full grown. The first three come from age * 3 / 61,
        /// so day 21 gives 63 / 61, which is 1.
        /// </summary>
        internal int Phase
        {
            get
            {
                int age = AgeDays;
                int switchDay = SwitchDay;
                int year = YearDays;
                if (!StartsPuppy.Value || age < 0 || age >= year)
                {
                    return FullGrown;
                }
                if (age >= year * 3 / 4)
                {
                    return 4;
                }
                if (age >= switchDay)
                {
                    return 3;
                }
                return Mathf.Clamp(age * 3 / switchDay, 0, 2);
            }
        }

        /// <summary>
        /// True from purchase until the switch day, and only when the puppy model loaded and
        /// puppies are on.
        /// </summary>
        internal bool PuppyModelNow
        {
            get
            {
                int age = AgeDays;
                return PuppyPrefab != null && StartsPuppy.Value && age >= 0 && age < SwitchDay;
            }
        }

        internal GameObject ModelNow
        {
            get { return PuppyModelNow ? PuppyPrefab : Prefab; }
        }

        /// <summary>
        /// The model the keeper shows for sale: the puppy when she would be bought as one and it
        /// loaded.
        /// </summary>
        internal GameObject PupForSale
        {
            get { return (StartsPuppy.Value && PuppyPrefab != null) ? PuppyPrefab : Prefab; }
        }

        /// <summary>
        /// Steps 0 to 2 speak with the puppy's voice; full grown or of unknown age she does not.
        /// </summary>
        internal bool PuppyVoice
        {
            get { return Phase < 3; }
        }

        /// <summary>
        /// Lerps from the bought size to 1 by the step's fraction; with puppies off the start is 1,
        /// so every step gives full size.
        /// </summary>
        private float GrowthAt(int phase)
        {
            float start = StartsPuppy.Value ? Mathf.Clamp(PuppySize.Value, 0.3f, 1f) : 1f;
            return Mathf.Lerp(start, 1f, GrowSteps[phase]);
        }

        internal string AgeWords
        {
            get
            {
                int phase = Phase;
                return phase < PhaseWords.Length ? ", " + PhaseWords[phase] : "";
            }
        }

        /// <summary>
        /// Runs each frame while she exists and the game is playing: it announces new steps, swaps
        /// the model at the switch day and eases her size toward the step's value.
        /// </summary>
        private void GrowUp()
        {
            int phase = Phase;
            if (phase != _phase)
            {
                bool grew = phase > _phase;
                _phase = phase;
                Logger.LogInfo("GalroLin: she is " + AgeDays.ToString() + " days old, step " + phase.ToString() + " of " + FullGrown.ToString() + ".");
                if ((grew && !Dog.OnPuppyModel) || (grew && phase < 3))
                {
                    Note(Called + (phase < PhaseWords.Length ? " has grown: " + PhaseWords[phase] + " now." : " is full grown."));
                }
            }

            // The model changes only where you cannot see it happen, unless her age is pretended.
            bool puppyModel = PuppyModelNow;
            // A model swap sets Growth straight to the step's value instead of easing, so the new
            // model appears at its proper size.
            if (puppyModel != Dog.OnPuppyModel && (PretendAge.Value >= 0 || !Dog.InSight))
            {
                Dog.ChangeModel(ModelNow);
                Growth = GrowthAt(_phase);
                Dog.ApplySize(SizeNow);
                Logger.LogInfo("GalroLin: she is " + AgeDays.ToString() + " days old: the " + (puppyModel ? "puppy" : "grown") + " model now, size " + SizeNow.ToString("F2") + ".");
                if (!puppyModel)
                {
                    Note(Called + " has shot up: no puppy any more.");
                }
            }

            // While she is still on the puppy model the target stops at step 2's size, so a puppy
            // kept past the switch day because she is in sight does not swell toward grown size.
            float target = GrowthAt(Dog.OnPuppyModel ? Mathf.Min(_phase, 2) : _phase);
            if (Growth != target)
            {
                // Eases by 0.01 of full size per second: from 0.55 to 0.65 takes 10 seconds.
                Growth = Mathf.MoveTowards(Growth, target, Time.deltaTime * 0.01f);
                Dog.ApplySize(SizeNow);
            }
        }

        private void Update()
        {
            // Without the grown model nothing below runs, neither the dog nor the breeder.
            if (Prefab == null)
            {
                return;
            }

            // Notes the moment the player leaves a shipyard, for the deck walker's use.
            bool inYard = GameState.currentShipyard != null;
            if (_wasInYard && !inYard)
            {
                DeckWalker.YardClosedAt = Time.time;
            }
            _wasInYard = inYard;

            // Real time keeps the debounce working while the game is paused: dragging a colour
            // repaints at most four times a second.
            if (_coatDirty && Time.realtimeSinceStartup >= _coatAt)
            {
                _coatDirty = false;
                _coatAt = Time.realtimeSinceStartup + 0.25f;
                try
                {
                    PaintCoat();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("GalroLin: repainting the coat - " + ex.Message);
                }
            }

            // Waits for _pendingAt and for a playing, not loading game; the string is cleared
            // before the try, so an entry that throws is dropped rather than retried every frame,
            // unless SpawnFromSave queues it again itself.
            if (_pending != null && Time.time >= _pendingAt && GameState.playing && !GameState.currentlyLoading)
            {
                string saved = _pending;
                _pending = null;
                try
                {
                    SpawnFromSave(saved);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("GalroLin: placing her from the save - " + ex.Message + "\n" + ex.StackTrace);
                }
            }

            // Each testing switch turns itself off before acting, so it fires once per change of
            // the setting.
            if (GiveDogNow.Value)
            {
                GiveDogNow.Value = false;
                if (Dog != null)
                {
                    Note("You have a shepherd already - she is aboard the " + Dog.BoatName + ".");
                }
                else
                {
                    BoatRefs boat = PlayersBoat();
                    if (boat == null)
                    {
                        Note("GalroLin: no ship of yours found to put her on.");
                    }
                    else
                    {
                        // A testing dog is full and counts as bought today, so she starts at step
                        // 0 when puppies are on.
                        Food = 100f;
                        BoughtDay = GameState.day;
                        Spawn(boat, null, Command.Heel);
                        Note("A shepherd is aboard (testing).");
                    }
                }
            }

            if (EmptyBellyNow.Value)
            {
                EmptyBellyNow.Value = false;
                Food = 0f;
                Note("Her belly is empty (testing).");
            }

            if (ReadEveryShipNow.Value && GameState.playing && !GameState.currentlyLoading)
            {
                ReadEveryShipNow.Value = false;
                StartCoroutine(DeckWalker.ReadEveryShip());
                Note("Reading the stairs of every ship: it goes in the log.");
            }

            if (CallHereNow.Value)
            {
                CallHereNow.Value = false;
                CallHere();
            }

            try
            {
                // A main key of None is how the key is set to nothing; IsDown fires on the frame
                // the shortcut goes down.
                if (GameState.playing && HereKey.Value.MainKey != KeyCode.None && HereKey.Value.IsDown())
                {
                    CallHere();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GalroLin: the Here key - " + ex.Message);
            }

            // Drains only while a dog exists, feeding is on and the sun runs: each frame removes
            // deltaTime * timescale * 100 / (24 * BellyDays), so at the default 2 days 100 points
            // last 48 units of deltaTime * timescale. BellyDays is floored at 0.05.
            if (Dog != null && FeedingOn && Food > 0f && Sun.sun != null && !Sun.SunPaused())
            {
                Food = Mathf.Max(0f, Food - Time.deltaTime * Sun.sun.timescale * 100f / (24f * Mathf.Max(0.05f, BellyDays.Value)));
            }

            if (Dog != null && GameState.playing)
            {
                GrowUp();
            }

            // The dog tick runs once a second; a throw is logged and the next tick still comes.
            if (Time.time >= _tick)
            {
                _tick = Time.time + 1f;
                try
                {
                    DogTick();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("GalroLin: " + ex.Message + "\n" + ex.StackTrace);
                }
            }

            // The breeder tick runs every 3 seconds; a throw marks the stall as built so a failing
            // build is not retried until the scenery or the keeper's place changes.
            if (Time.time >= _breederTick)
            {
                _breederTick = Time.time + 3f;
                try
                {
                    BreederTick();
                }
                catch (Exception ex)
                {
                    _breederBuilt = true;
                    Logger.LogWarning("GalroLin: the breeder - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Once a second: notices a dog lost with her ship and moves her aboard the last owned
        /// boat, then sets her pirate stage and the threat's position.
        /// </summary>
        private void DogTick()
        {
            // Dog also compares null once Unity has destroyed her object; _hadDog tells that apart
            // from never having had a dog, so her loss is handled once.
            if (Dog == null)
            {
                if (!_hadDog)
                {
                    return;
                }
                _hadDog = false;
                // Drops the reference to the destroyed object so later checks see a plain null.
                Dog = null;
                if (!GameState.playing || GameState.currentlyLoading)
                {
                    return;
                }
                // With nothing loading she is remade on the last owned boat under the last command
                // seen, kept in _lastCmd, since her own object is gone.
                BoatRefs other = BoatOf(GameState.lastOwnedBoat);
                Logger.LogWarning("GalroLin: her ship is gone" + (other != null ? " - she goes aboard the " + other.name + "." : " and you have no other: she is lost."));
                if (other != null)
                {
                    Spawn(other, null, _lastCmd);
                    Note(Called + " is aboard the " + Dog.BoatName + " now.");
                    return;
                }
                Note(Called + " went down with her ship.");
                return;
            }

            _hadDog = true;
            _lastCmd = Dog.Cmd;

            // Her own object lives but her boat or its world transform is gone: she is destroyed
            // and remade on the last owned boat with her current command.
            if (Dog.Boat == null || Dog.WorldBoat == null)
            {
                BoatRefs other = BoatOf(GameState.lastOwnedBoat);
                Logger.LogWarning("GalroLin: her ship is gone" + (other != null ? " - she goes aboard the " + other.name + "." : " and you have no other: she is lost."));
                Command cmd = Dog.Cmd;
                UnityEngine.Object.Destroy(Dog.gameObject);
                Dog = null;
                if (other != null)
                {
                    Spawn(other, null, cmd);
                }
                return;
            }

            Vector3 threatAt;
            int stage = PirateStage(Dog.transform.position, out threatAt);
            // A pretended stage puts the threat 100 m ahead of her world boat.
            if (PretendPirate.Value > 0)
            {
                stage = PretendPirate.Value;
                threatAt = Dog.WorldBoat.position + Dog.WorldBoat.forward * 100f;
            }
            // Starving, she ignores pirates entirely.
            if (Starved)
            {
                stage = 0;
            }
            // She barks only on the step from no alert to any alert, not on every tick of a
            // boarding.
            if (stage > 0 && Dog.PirateStage == 0)
            {
                Dog.Bark();
            }
            Dog.PirateStage = stage;
            Dog.ThreatPos = threatAt;
        }

        /// <summary>
        /// Handles the Here key and switch: off a boat it looks for a home of yours, on a boat it
        /// checks ownership. The dog either comes to heel where she already lives or is destroyed
        /// and remade at the new place on Heel, and the cat keeper is told the same place.
        /// </summary>
        private void CallHere()
        {
            CatKeeper cats = CatKeeper.Instance;
            bool hasCat = cats != null && cats.Cat != null;
            if (Dog == null && !hasCat)
            {
                Note("You have no shepherd.");
                return;
            }
            // A sheltering dog refuses, and the cat is not called either.
            if (Dog != null && Dog.Sheltering)
            {
                Note("She will not come out until the storm passes.");
                return;
            }

            BoatRefs boat = BoatOf(GameState.currentBoat);
            if (boat == null)
            {
                // If HomeRefs.Here finds no home but she already lives in one and YouAreHere says
                // you are there, that home is used.
                HomeRefs home = HomeRefs.Here();
                if (home == null && Dog != null && Dog.Boat is HomeRefs && Dog.YouAreHere)
                {
                    home = (HomeRefs)Dog.Boat;
                }
                if (home == null)
                {
                    Note(GameState.currentHouse != null ? "This is not a home of yours." : "Stand on a ship of yours, or in a home of yours, to call her.");
                    return;
                }
                if (Dog != null)
                {
                    // Already home: she is told Heel, but a starving dog neither comes nor gets
                    // the notice.
                    if (Dog.Boat == home)
                    {
                        Dog.Give(Command.Heel);
                        if (!Starved)
                        {
                            Dog.CalledHere();
                            Note(Called + " comes to heel.");
                        }
                    }
                    else
                    {
                        Logger.LogInfo("GalroLin: home number " + home.Save.sceneIndex.ToString() + " is her home now (from the " + Dog.BoatName + ").");
                        UnityEngine.Object.Destroy(Dog.gameObject);
                        Dog = null;
                        Spawn(home, null, Command.Heel);
                        Note("This house is " + CalledMid + "'s home now.");
                    }
                }
                if (cats != null)
                {
                    cats.CalledHome(home);
                }
                return;
            }

            // Ownership is checked before the cat is called, so neither pet boards a ship that is
            // not yours.
            if (!Owned(boat))
            {
                Note("She only comes aboard a ship of yours.");
                return;
            }
            if (cats != null)
            {
                cats.CalledAboard(boat);
            }
            if (Dog == null)
            {
                return;
            }
            if (boat == Dog.Boat)
            {
                Dog.Give(Command.Heel);
                if (!Starved)
                {
                    Dog.CalledHere();
                    Note(Called + " comes to heel.");
                }
                return;
            }
            // A boat without a walk collider cannot carry her; by then the cat has already been
            // called aboard.
            if (boat.walkCol == null)
            {
                Note("She cannot go aboard that ship.");
                return;
            }
            Logger.LogInfo("GalroLin: the " + boat.name + " is her home ship now (from the " + Dog.BoatName + ").");
            UnityEngine.Object.Destroy(Dog.gameObject);
            Dog = null;
            Spawn(boat, null, Command.Heel);
            Note("The " + Dog.BoatName + " is " + CalledMid + "'s home now.");
        }

        /// <summary>
        /// Homes always count; otherwise a purchased boat, or the boat the game last marked as
        /// owned.
        /// </summary>
        internal static bool Owned(BoatRefs boat)
        {
            if (boat == null)
            {
                return false;
            }
            if (boat is HomeRefs)
            {
                return true;
            }
            PurchasableBoat purchasable = boat.GetComponent<PurchasableBoat>();
            if (purchasable != null && purchasable.isPurchased())
            {
                return true;
            }
            return BoatOf(GameState.lastOwnedBoat) == boat;
        }

        /// <summary>
        /// A home's own save object, else one on the boat or above it.
        /// </summary>
        internal static SaveableObject SaveObjectOf(BoatRefs boat)
        {
            if (boat == null)
            {
                return null;
            }
            HomeRefs home = boat as HomeRefs;
            if (home != null)
            {
                return home.Save;
            }
            SaveableObject save = boat.GetComponent<SaveableObject>();
            return save != null ? save : boat.GetComponentInParent<SaveableObject>();
        }

        /// <summary>
        /// False when the place has no save object or no spot is stored for it, and spot is then
        /// Vector3.zero.
        /// </summary>
        internal bool SleepSpot(BoatRefs boat, out Vector3 spot)
        {
            spot = Vector3.zero;
            SaveableObject save = SaveObjectOf(boat);
            return save != null && _spots.TryGetValue(save.sceneIndex, out spot);
        }

        /// <summary>
        /// A place without a save object gets no spot.
        /// </summary>
        internal void SetSleepSpot(BoatRefs boat, Vector3 spot)
        {
            SaveableObject save = SaveObjectOf(boat);
            if (save != null)
            {
                _spots[save.sceneIndex] = spot;
            }
        }

        /// <summary>
        /// Takes the held item. Returns true only when plain food was eaten, and that item is then
        /// destroyed a frame later; dishes are emptied in place and return false, as does every
        /// refusal, each after a notice.
        /// </summary>
        internal bool Feed(PickupableItem held)
        {
            if (held == null)
            {
                return false;
            }
            if (!FeedingOn)
            {
                Note("She needs no feeding.");
                return false;
            }
            if (Dog != null && Dog.Sheltering)
            {
                Note("She will not come out until the storm passes.");
                return false;
            }
            ShipItem item = held.GetComponent<ShipItem>();
            if (item == null)
            {
                return false;
            }
            // 97 or more counts as full, so a nearly full meter is not topped up by a few points.
            if (Food >= 97f)
            {
                Note("She is full, and turns away.");
                return false;
            }
            // Only sold items, that is yours, may be given.
            if (!item.sold)
            {
                Note("That is not yours to give her.");
                return false;
            }
            Good good = held.GetComponent<Good>();
            // Goods tied to a mission are refused.
            if (good != null && good.GetMissionIndex() != -1)
            {
                Note("That is cargo: it is promised elsewhere.");
                return false;
            }
            ShipItemFood food = held.GetComponent<ShipItemFood>();
            if (food != null)
            {
                return FeedFood(item, food);
            }
            FeedDish(item);
            return false;
        }

        /// <summary>
        /// Refuses food past 0.9 spoiled, and raw food that is not meat unless at least 0.75 of it
        /// is left; meat is told by name alone.
        /// </summary>
        private bool FeedFood(ShipItem item, ShipItemFood food)
        {
            FoodState state = item.GetComponent<FoodState>();
            if (state != null && state.spoiled > 0.9f)
            {
                Note("Even she will not touch that.");
                return false;
            }
            string name = (item.name ?? "").ToLowerInvariant();
            bool meat = false;
            foreach (string word in Meats)
            {
                if (name.Contains(word))
                {
                    meat = true;
                    break;
                }
            }
            // Cheese is never meat, even when its name holds a meat word.
            if (name.Contains("cheese"))
            {
                meat = false;
            }
            if (!meat && food.ShowRaw() && item.amount < 0.75f)
            {
                Note("She sniffs it and turns away: it wants cooking.");
                return false;
            }
            // The larger of the food's energy and a quarter of a bite, times the strength, times
            // the meat factor for meat: energy 10, strength 1 and a meat factor of 3 give 30
            // points.
            float points = Mathf.Max(food.GetActualAndPotentialEnergy().x, food.GetEnergyPerBite() * 0.25f)
                * Mathf.Max(0f, FeedStrength.Value)
                * (meat ? Mathf.Max(1f, MeatFactor.Value) : 1f);
            Fill(points, meat ? "She wolfs it down." : "She eats it up.");
            // The item is destroyed a frame later rather than at once.
            StartCoroutine(EatenNextFrame(item));
            return true;
        }

        private static IEnumerator EatenNextFrame(ShipItem item)
        {
            yield return null;
            if (item != null)
            {
                item.DestroyItem();
            }
        }

        /// <summary>
        /// Finds a bowl or soup-mug component by type name and reads its fields by reflection;
        /// items without one are refused with a hint.
        /// </summary>
        private void FeedDish(ShipItem item)
        {
            foreach (MonoBehaviour part in item.GetComponents<MonoBehaviour>())
            {
                if (part == null)
                {
                    continue;
                }
                string typeName = part.GetType().Name;
                if (typeName != "BowlItem" && typeName != "SoupMug")
                {
                    continue;
                }
                Type type = part.GetType();
                FieldInfo foodField = type.GetField("foodPerUnit");
                FieldInfo protField = type.GetField("protPerUnit");
                FieldInfo spoilField = type.GetField("spoil");
                if (foodField == null)
                {
                    continue;
                }
                float perUnit = (float)foodField.GetValue(part);
                float protein = protField != null ? (float)protField.GetValue(part) : 0f;
                float spoil = spoilField != null ? (float)spoilField.GetValue(part) : 0f;
                // A dish with no health left or no food per unit counts as empty.
                if (item.health <= 0f || perUnit <= 0f)
                {
                    Note("It is empty.");
                    return;
                }
                if (spoil > 0.9f)
                {
                    Note("Even she will not touch that.");
                    return;
                }
                // Food per unit times what is left times the strength, and dishes with protein get
                // the square root of the meat factor: 20 per unit, full, strength 1 and a factor
                // of 3 give 20 * 1.73, about 34.6.
                float points = perUnit * item.health * Mathf.Max(0f, FeedStrength.Value)
                    * (protein > 0f ? Mathf.Sqrt(Mathf.Max(1f, MeatFactor.Value)) : 1f);
                // Setting health to 0 empties the dish; a bottle's look text is refreshed to show
                // it.
                item.health = 0f;
                ShipItemBottle bottle = item.GetComponent<ShipItemBottle>();
                if (bottle != null)
                {
                    bottle.UpdateLookText();
                }
                Fill(points, "She licks it clean.");
                return;
            }
            Note("She sniffs it and turns away. Bowls, mugs of soup and cooked food will do.");
        }

        /// <summary>
        /// Every meal gives at least 3 points and the meter stops at 100: at 95, a 30-point meal
        /// leaves 100.
        /// </summary>
        private void Fill(float points, string words)
        {
            bool wasStarved = Starved;
            Food = Mathf.Clamp(Food + Mathf.Max(3f, points), 0f, 100f);
            Note(words + "\nFood " + Mathf.RoundToInt(Food).ToString() + "%");
            Log.LogInfo("GalroLin: fed, " + points.ToString("F1") + " points, food now " + Food.ToString("F0") + "%." + (wasStarved ? " She is up again." : ""));
        }

        /// <summary>
        /// The boat above the transform first, else one below it, inactive ones included.
        /// </summary>
        internal static BoatRefs BoatOf(Transform t)
        {
            if (t == null)
            {
                return null;
            }
            BoatRefs boat = t.GetComponentInParent<BoatRefs>();
            if (boat == null)
            {
                boat = t.GetComponentInChildren<BoatRefs>(true);
            }
            return boat;
        }

        /// <summary>
        /// The current boat, the last owned one, then the last one boarded; failing all three, the
        /// nearest bought ship that is not a house, by squared distance from the player.
        /// </summary>
        internal static BoatRefs PlayersBoat()
        {
            BoatRefs boat = BoatOf(GameState.currentBoat);
            if (boat == null)
            {
                boat = BoatOf(GameState.lastOwnedBoat);
            }
            if (boat == null)
            {
                boat = BoatOf(GameState.lastBoat);
            }
            if (boat != null)
            {
                return boat;
            }

            // Otherwise the nearest ship you bought.
            Vector3 player = Refs.charController != null ? Refs.charController.transform.position : Vector3.zero;
            float best = float.MaxValue;
            foreach (PurchasableBoat purchasable in UnityEngine.Object.FindObjectsOfType<PurchasableBoat>())
            {
                if (purchasable == null || purchasable.isHouse || !purchasable.isPurchased())
                {
                    continue;
                }
                BoatRefs refs = purchasable.GetComponent<BoatRefs>();
                if (refs == null)
                {
                    continue;
                }
                float distance = (purchasable.transform.position - player).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    boat = refs;
                }
            }
            return boat;
        }

        /// <summary>
        /// Keeps a single dog by destroying any before making her; _phase and Growth are set for
        /// her age first so she appears at the step's size. The place and facing are passed on,
        /// null when there is none to use.
        /// </summary>
        internal void Spawn(BoatRefs boat, Vector3? at, Command cmd, Vector3? fwd = null)
        {
            if (Prefab == null || boat == null)
            {
                return;
            }
            if (Dog != null)
            {
                UnityEngine.Object.Destroy(Dog.gameObject);
                Dog = null;
            }
            _phase = Phase;
            Growth = GrowthAt(_phase);
            Dog = ShepherdDog.Make(ModelNow, boat, at, fwd, cmd);
        }

        /// <summary>
        /// Fields split on '|': 0 the format "1" or "2", 1 the save object's sceneIndex, 2 to 4 her
        /// place, 5 to 7 her facing, 8 her command word, and optionally 9 "0" to ignore the place,
        /// 10 her food and 11 the day she was bought.
        /// </summary>
        private void SpawnFromSave(string saved)
        {
            string[] parts = saved.Split('|');
            if (parts.Length < 9 || (parts[0] != "1" && parts[0] != "2"))
            {
                Logger.LogWarning("GalroLin: a save entry I do not read: '" + saved + "'.");
                return;
            }
            // float.Parse throws on bad text; Update's try catches it and the entry is dropped.
            Func<string, float> number = s => float.Parse(s, CultureInfo.InvariantCulture);
            int sceneIndex = int.Parse(parts[1], CultureInfo.InvariantCulture);

            BoatRefs boat = null;
            // A failed lookup leaves boat null, which is handled below like a ship that is no
            // longer in the game.
            try
            {
                SaveableObject save = SaveLoadManager.instance != null ? SaveLoadManager.instance.GetObject(sceneIndex) : null;
                if (save != null)
                {
                    boat = HomeRefs.For(save);
                    if (boat == null)
                    {
                        boat = BoatOf(save.transform);
                    }
                }
            }
            catch (Exception)
            {
            }

            // A home's scene may still be loading: try again in a second.
            if (boat is HomeRefs && GameState.loadingScenes > 0)
            {
                _pending = saved;
                _pendingAt = Time.time + 1f;
                return;
            }

            // Stay, Sit and Lie all become Stay; any word not listed becomes Heel.
            string word = parts[8];
            Command cmd = (word == "Stay" || word == "Sit" || word == "Lie") ? Command.Stay
                : word == "Sleep" ? Command.Sleep
                : word == "Free" ? Command.Free
                : Command.Heel;

            float food;
            // A string with too few fields, or a field that does not parse, gives full food and an
            // unknown purchase day.
            Food = (parts.Length >= 11 && float.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out food)) ? Mathf.Clamp(food, 0f, 100f) : 100f;
            int bought;
            BoughtDay = (parts.Length >= 12 && int.TryParse(parts[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out bought)) ? bought : -1;

            // The saved ship is gone: she goes aboard the last owned boat, or is dropped when
            // there is none.
            if (boat == null)
            {
                boat = BoatOf(GameState.lastOwnedBoat);
                Logger.LogWarning("GalroLin: the ship she was saved on (number " + sceneIndex.ToString() + ") is not in this game - " + (boat != null ? "she is put aboard the " + boat.name + "." : "and you have no ship: she waits for one (buy her again on Bone Isle)."));
                if (boat != null)
                {
                    Spawn(boat, null, cmd);
                }
                return;
            }

            // A "0" in field 9 tells Spawn to choose her place itself rather than use the stored
            // one.
            if (parts.Length >= 10 && parts[9] == "0")
            {
                Spawn(boat, null, cmd);
            }
            else
            {
                Spawn(boat,
                    new Vector3(number(parts[2]), number(parts[3]), number(parts[4])),
                    cmd,
                    new Vector3(number(parts[5]), number(parts[6]), number(parts[7])));
            }
            Logger.LogInfo("GalroLin: she is back aboard the " + boat.name + " from the save (" + cmd.ToString() + ").");
        }

        /// <summary>
        /// Writes the dog, or the pending string when she is not placed yet so a save made right
        /// after loading keeps her; then the sleep spots and the homes, each key removed when
        /// empty.
        /// </summary>
        private static void AfterSaveModData()
        {
            if (Instance == null || GameState.modData == null)
            {
                return;
            }
            try
            {
                string dog = Instance.Dog != null ? Instance.Dog.SaveString() : null;
                if (dog != null)
                {
                    GameState.modData[SaveKey] = dog;
                }
                else if (Instance._pending != null)
                {
                    GameState.modData[SaveKey] = Instance._pending;
                }
                else
                {
                    GameState.modData.Remove(SaveKey);
                }

                // Each spot is "sceneIndex:x:y:z;" with up to three decimals, e.g. 12 at (1.5, 2,
                // -3.25) gives "12:1.5:2:-3.25;".
                StringBuilder spots = new StringBuilder();
                foreach (KeyValuePair<int, Vector3> spot in Instance._spots)
                {
                    spots.Append(spot.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                        .Append(spot.Value.x.ToString("0.###", CultureInfo.InvariantCulture)).Append(':')
                        .Append(spot.Value.y.ToString("0.###", CultureInfo.InvariantCulture)).Append(':')
                        .Append(spot.Value.z.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
                }
                if (spots.Length > 0)
                {
                    GameState.modData[SpotsKey] = spots.ToString();
                }
                else
                {
                    GameState.modData.Remove(SpotsKey);
                }

                string homes = HomeRefs.SaveString();
                if (homes.Length > 0)
                {
                    GameState.modData[HomeRefs.SaveKey] = homes;
                }
                else
                {
                    GameState.modData.Remove(HomeRefs.SaveKey);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("GalroLin: writing her into the save - " + ex.Message);
            }
        }

        /// <summary>
        /// Clears every piece of the previous game's dog state before a load, so nothing carries
        /// over to a save that has no dog.
        /// </summary>
        private static void BeforeLoadGame()
        {
            if (Instance == null)
            {
                return;
            }
            Instance._pending = null;
            Instance.Food = 100f;
            Instance.BoughtDay = -1;
            Instance._spots.Clear();
            Instance._hadDog = false;
            if (Instance.Dog != null)
            {
                UnityEngine.Object.Destroy(Instance.Dog.gameObject);
                Instance.Dog = null;
            }
            HomeRefs.Forget();
        }

        /// <summary>
        /// Reads the homes, queues the dog string for Update 3 seconds on, and fills the spot
        /// table; nothing is placed here directly.
        /// </summary>
        private static void AfterLoadModData()
        {
            if (Instance == null || GameState.modData == null)
            {
                return;
            }
            string homes;
            if (GameState.modData.TryGetValue(HomeRefs.SaveKey, out homes))
            {
                HomeRefs.Load(homes);
            }
            string dog;
            if (GameState.modData.TryGetValue(SaveKey, out dog) && !string.IsNullOrEmpty(dog))
            {
                Instance._pending = dog;
                Instance._pendingAt = Time.time + 3f;
            }
            string spots;
            if (GameState.modData.TryGetValue(SpotsKey, out spots) && !string.IsNullOrEmpty(spots))
            {
                // The empty piece after the last ';' splits into one field and fails the count of
                // four, so it is skipped, as is any malformed entry.
                foreach (string entry in spots.Split(';'))
                {
                    string[] f = entry.Split(':');
                    int index;
                    float x, y, z;
                    if (f.Length == 4
                        && int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                        && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        Instance._spots[index] = new Vector3(x, y, z);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the scenery root of the keeper's island scene; when the scenery changes, unloading
        /// included, it resets the built flag and waits, so the stall is built on the tick after
        /// the scenery is first seen, and once only.
        /// </summary>
        private void BreederTick()
        {
            GameObject scenery = null;
            Scene island = SceneManager.GetSceneByBuildIndex(Breeder.IslandScene);
            if (island.isLoaded)
            {
                foreach (GameObject root in island.GetRootGameObjects())
                {
                    if (root.GetComponent<IslandSceneryScene>() != null)
                    {
                        scenery = root;
                        break;
                    }
                }
            }
            if (scenery != _breederScen)
            {
                _breederScen = scenery;
                _breederBuilt = false;
                return;
            }
            if (scenery == null || _breederBuilt)
            {
                return;
            }
            _breederBuilt = true;
            Breeder.Build(scenery.transform);
        }

        /// <summary>
        /// Buying takes two clicks within 8 seconds: the first states the price, the second pays
        /// and puts her aboard PlayersBoat.
        /// </summary>
        internal void BuyClick()
        {
            if (Dog != null)
            {
                Note("You have a shepherd already - she is aboard the " + Dog.BoatName + ".");
                return;
            }
            if (KeeperAway)
            {
                Note("The keeper has gone home for the night. Come back after 7 in the morning.");
                return;
            }
            BoatRefs boat = PlayersBoat();
            if (boat == null)
            {
                Note("You need a ship of your own for her to live aboard.");
                return;
            }
            int price = Mathf.Max(0, Price.Value);
            if (Time.time - _buyAskedAt > 8f)
            {
                _buyAskedAt = Time.time;
                Note("An Aestrin Shepherd" + (StartsPuppy.Value ? " puppy, " : ", ") + price.ToString() + " " + CoinName(Crowns) + ".\nClick again to buy her.");
                return;
            }
            // Reset so the next purchase starts with the price again.
            _buyAskedAt = -100f;
            if (!Pay(price, Crowns))
            {
                return;
            }
            Food = 100f;
            BoughtDay = GameState.day;
            Spawn(boat, null, Command.Heel);
            Note((StartsPuppy.Value ? "The puppy is yours." : "The shepherd is yours.") + "\nShe is waiting aboard the " + (Dog != null ? Dog.BoatName : boat.name) + ".");
            Logger.LogInfo("GalroLin: a shepherd bought for " + price.ToString() + " crowns; she goes aboard the " + boat.name + ".");
        }

        /// <summary>
        /// An inactive keeper means he is away; with no keeper built he is counted as present.
        /// </summary>
        private bool KeeperAway
        {
            get { return BreederMan != null && !BreederMan.activeSelf; }
        }

        internal string BreederLook()
        {
            if (KeeperAway)
            {
                return "The Bone Isle Kennel\nThe keeper has gone home for the night\nback after 7 in the morning";
            }
            int price = Mathf.Max(0, Price.Value);
            return "Aestrin Shepherd" + (StartsPuppy.Value ? " puppy" : "") + ", raised by the keeper of the Bone Isle light\n"
                + price.ToString() + " " + CoinName(Crowns)
                + (Dog != null ? "\n(you have one aboard)" : "\nclick twice to buy");
        }

        /// <summary>
        /// Refuses with a notice when the held amount is short; an index outside the currency array
        /// counts as holding nothing. The day-log entry and the coin sound are extras whose
        /// failures are ignored.
        /// </summary>
        private static bool Pay(int amount, int currency)
        {
            int held = (PlayerGold.currency != null && currency < PlayerGold.currency.Length) ? PlayerGold.currency[currency] : 0;
            if (held < amount)
            {
                Note("Not enough " + CoinName(currency) + ".");
                return false;
            }
            PlayerGold.currency[currency] -= amount;
            try
            {
                DayLogs.instance.dayLogs[currency].LogTransaction(-amount, TransactionCategory.other);
            }
            catch (Exception)
            {
            }
            try
            {
                UISoundPlayer.instance.PlayGoldSound();
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Falls back to "Crowns" when the game names nothing or throws.
        /// </summary>
        internal static string CoinName(int currency)
        {
            try
            {
                string name = PlayerGold.GetCurrencyName(currency);
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch (Exception)
            {
            }
            return "Crowns";
        }

        /// <summary>
        /// Shows a notice when the game's notification panel exists, and drops it otherwise.
        /// </summary>
        internal static void Note(string text)
        {
            try
            {
                if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification(text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the pirate plugin's types by name; without its Plunder and PirateShip types
        /// nothing is patched and PirateStage reports no pirates. The nerve hook and the three
        /// plunder hooks are tried one by one, so a missing method costs only its own hook.
        /// </summary>
        private void PatchDangerousWaters(Harmony harmony)
        {
            Type plunder = AccessTools.TypeByName("DangerousWaters.Plunder");
            _pirateType = AccessTools.TypeByName("DangerousWaters.PirateShip");
            if (plunder == null || _pirateType == null)
            {
                Logger.LogInfo("GalroLin: Dangerous Waters is not here - no pirates for her to guard against.");
                return;
            }
            _pirateState = _pirateType.GetProperty("State", BindingFlags.Instance | BindingFlags.Public);

            // The nerve type is optional: without it there is no extra nerve loss and no shaken
            // approach.
            _nerveType = AccessTools.TypeByName("DangerousWaters.DWPirateNerve");
            if (_nerveType != null)
            {
                _nerveShocked = _nerveType.GetProperty("Shocked", BindingFlags.Instance | BindingFlags.Public);
                try
                {
                    MethodInfo apply = AccessTools.Method(_nerveType, "Apply");
                    if (apply != null)
                    {
                        harmony.Patch(apply, new HarmonyMethod(typeof(GalroLinPlugin), "BeforeNerveApply"));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("GalroLin: DW nerve - " + ex.Message);
                }
            }

            int hooks = 0;
            try
            {
                harmony.Patch(AccessTools.Method(plunder, "TakePlunder"),
                    new HarmonyMethod(typeof(GalroLinPlugin), "BeforeTakePlunder"),
                    new HarmonyMethod(typeof(GalroLinPlugin), "AfterTakePlunder"));
                hooks++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GalroLin: DW TakePlunder - " + ex.Message);
            }
            try
            {
                harmony.Patch(AccessTools.Method(plunder, "TakeCargo"), new HarmonyMethod(typeof(GalroLinPlugin), "BeforeTakeCargo"));
                hooks++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GalroLin: DW TakeCargo - " + ex.Message);
            }
            try
            {
                harmony.Patch(AccessTools.Method(plunder, "TakeGold"), new HarmonyMethod(typeof(GalroLinPlugin), "BeforeTakeGold"));
                hooks++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GalroLin: DW TakeGold - " + ex.Message);
            }
            Logger.LogInfo("GalroLin: Dangerous Waters found - " + hooks.ToString() + " of 3 plunder hooks in" + (_pirateState != null ? ", pirates watched." : ", but the pirate's State is not readable."));
        }

        /// <summary>
        /// She guards only when she is aboard, fed and full grown, and you are on her ship.
        /// </summary>
        private bool Guards()
        {
            return Dog != null && Dog.Boat != null && !Starved && Phase >= FullGrown && BoatOf(GameState.currentBoat) == Dog.Boat;
        }

        /// <summary>
        /// Only losses are scaled: a -10 nerve blow with 15 percent extra becomes -11.5, while
        /// gains pass untouched.
        /// </summary>
        private static void BeforeNerveApply(ref float delta)
        {
            if (Instance == null || delta >= 0f || Instance.Dog == null || !Instance.Dog.Defending || !Instance.Guards())
            {
                return;
            }
            delta *= 1f + Mathf.Clamp(Instance.ExtraNervePercent.Value, 0f, 100f) / 100f;
        }

        private static void BeforeTakePlunder()
        {
            if (Instance != null)
            {
                Instance._guardThisBoarding = Instance.Guards();
            }
        }

        /// <summary>
        /// Takes ItemsSaved off the count but leaves at least one when any were asked: 3 with 1
        /// saved gives 2, 1 stays 1, and 0 stays 0.
        /// </summary>
        private static void BeforeTakeCargo(ref int atMost)
        {
            if (Instance == null || !Instance._guardThisBoarding)
            {
                return;
            }
            int asked = atMost;
            atMost = Mathf.Max(asked > 0 ? 1 : 0, atMost - Mathf.Max(0, Instance.ItemsSaved.Value));
            Log.LogInfo("GalroLin: she stands over the cargo - the boarders may take " + atMost.ToString() + " item(s), not " + asked.ToString() + ".");
        }

        /// <summary>
        /// Keeps the saved share of the percent taken: 30 percent with 50 saved becomes 15.
        /// </summary>
        private static void BeforeTakeGold(ref int percent)
        {
            if (Instance == null || !Instance._guardThisBoarding)
            {
                return;
            }
            int asked = percent;
            percent = Mathf.RoundToInt(percent * (100 - Mathf.Clamp(Instance.CoinSavedPercent.Value, 0, 100)) / 100f);
            Log.LogInfo("GalroLin: she keeps them off the purse - " + percent.ToString() + "% of your coin, not " + asked.ToString() + "%.");
        }

        /// <summary>
        /// Clears the guard flag, so the next boarding is judged afresh, and adds her line to the
        /// plunder report.
        /// </summary>
        private static void AfterTakePlunder(ref string __result)
        {
            if (Instance == null || !Instance._guardThisBoarding)
            {
                return;
            }
            Instance._guardThisBoarding = false;
            __result = __result + "\n" + Instance.Called + " held them off the rest.";
        }

        /// <summary>The worst pirate about: 0 none, 1 approaching, 2 pursuing (or a shaken approach), 3 alongside and close.</summary>
        private int PirateStage(Vector3 at, out Vector3 where)
        {
            where = at;
            // Without the pirate type or a readable State property no pirate is ever seen.
            if (_pirateType == null || _pirateState == null)
            {
                return 0;
            }
            int worst = 0;
            float nearest = float.MaxValue;
            // The scent range is never under 50 m.
            float range = Mathf.Max(50f, ScentRange.Value);
            foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsOfType(_pirateType))
            {
                MonoBehaviour pirate = found as MonoBehaviour;
                if (pirate == null)
                {
                    continue;
                }
                string state;
                try
                {
                    state = _pirateState.GetValue(pirate, null).ToString();
                }
                catch (Exception)
                {
                    continue;
                }
                float distance = Vector3.Distance(pirate.transform.position, at);
                int stage = 0;
                // Alongside counts at any distance, under 60 m as stage 3; pursuing or approaching
                // counts only inside the scent range.
                if (state == "Alongside")
                {
                    stage = distance < 60f ? 3 : 2;
                }
                else if (distance <= range)
                {
                    if (state == "Pursue")
                    {
                        stage = 2;
                    }
                    else if (state == "Approach")
                    {
                        stage = 1;
                        if (_nerveType != null && _nerveShocked != null)
                        {
                            Component nerve = pirate.GetComponent(_nerveType);
                            try
                            {
                                if (nerve != null && (bool)_nerveShocked.GetValue(nerve, null))
                                {
                                    stage = 2;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                // The highest stage wins, and among equal stages the nearest pirate; where stays
                // her own position when no stage is above 0.
                if (stage > worst || (stage == worst && stage > 0 && distance < nearest))
                {
                    worst = stage;
                    nearest = distance;
                    where = pirate.transform.position;
                }
            }
            return worst;
        }

        /// <summary>
        /// Makes one material per font on the UI/Default shader so world-space text draws unclipped
        /// and unlit; without that shader the font's own material is returned, uncached.
        /// </summary>
        internal static Material TextMat(Font font)
        {
            if (font == null)
            {
                return null;
            }
            Material mat;
            if (_textMats.TryGetValue(font, out mat) && mat != null)
            {
                return mat;
            }
            Shader shader = Shader.Find("UI/Default");
            if (shader == null)
            {
                return font.material;
            }
            mat = new Material(shader) { name = "galrolin text (" + font.name + ")" };
            mat.mainTexture = font.material.mainTexture;
            // Adds 1 to the sampled RGB and nothing to alpha, so the glyphs draw in the vertex
            // colour; the huge clip rectangle keeps them from ever being clipped.
            mat.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
            mat.SetVector("_ClipRect", new Vector4(-1e+06f, -1e+06f, 1e+06f, 1e+06f));
            mat.SetInt("unity_GUIZTestMode", 4);
            _textMats[font] = mat;
            if (!_textHook)
            {
                _textHook = true;
                // Added once for all fonts: when a font's atlas is rebuilt, its cached material
                // takes the new texture, or the text would sample a stale one.
                Font.textureRebuilt += rebuilt =>
                {
                    Material known;
                    if (rebuilt != null && _textMats.TryGetValue(rebuilt, out known) && known != null)
                    {
                        known.mainTexture = rebuilt.material.mainTexture;
                    }
                };
            }
            return mat;
        }

        /// <summary>
        /// Looks for the loaded font named IMMORTAL once, case-insensitively, and keeps it; failing
        /// that, Unity's built-in Arial is kept instead.
        /// </summary>
        internal static Font GameFont()
        {
            if (_font != null)
            {
                return _font;
            }
            try
            {
                foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (font != null && string.Equals(font.name, "IMMORTAL", StringComparison.OrdinalIgnoreCase))
                    {
                        return _font = font;
                    }
                }
            }
            catch (Exception)
            {
            }
            return _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>
        /// Picks a layer for clickable world buttons from the game's own buttons: the mooring
        /// button's layer is kept for later calls, while a layer taken from another button, or the
        /// 0 fallback, is searched for again on the next call.
        /// </summary>
        internal static int WorldButtonLayer()
        {
            if (_worldBtnLayer >= 0)
            {
                return _worldBtnLayer;
            }
            // A layer qualifies when it is not 5 and its bit is set in the fixed mask.
            Func<int, bool> usable = layer => layer != 5 && (-604165 & (1 << layer)) != 0;
            try
            {
                GPButtonDockMooring mooring = UnityEngine.Object.FindObjectOfType<GPButtonDockMooring>();
                if (mooring != null && usable(mooring.gameObject.layer))
                {
                    return _worldBtnLayer = mooring.gameObject.layer;
                }
                foreach (GoPointerButton button in UnityEngine.Object.FindObjectsOfType<GoPointerButton>())
                {
                    // Buttons with a RectTransform are skipped, so only world buttons, not canvas
                    // ones, lend their layer.
                    if (button != null && usable(button.gameObject.layer) && button.GetComponent<RectTransform>() == null)
                    {
                        return button.gameObject.layer;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// A plain opaque Standard material with the given colour and smoothness and no metal,
        /// named after the bundle file.
        /// </summary>
        internal static Material Plain(Color colour, float gloss)
        {
            Material mat = new Material(Shader.Find("Standard"));
            mat.name = BundleFile;
            mat.color = colour;
            mat.SetFloat("_Glossiness", gloss);
            mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        /// <summary>
        /// One coat map: the shared material it paints, the stored code per texel, its size, the
        /// texture made on the first paint and the reused pixel buffer.
        /// </summary>
        private class CoatPaint
        {
            public Material Mat;
            public byte[] Idx;
            public int W;
            public int H;
            public Texture2D Tex;
            public Color32[] Px;
        }
    }
}
