// Stand-in for the game's world at the start of play (host side): the ships, Bone Isle, Gold Rock City, your house, the player and the game's own objects.
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    /// <summary>
    /// The world the example and the tests play in. All places are in the shifting world at the start (real = shifted):
    /// the Sloop at (0, 0, 0) heading north, the Ketch 30 m east of her, the Trader 60 m south-west; Bone Isle's scene
    /// origin at (-470, 0, -280), so that the keeper's mark (471.4, 28.38, 429.5 in the island's own space) stands
    /// 150 m north of the Sloop; Gold Rock City at (2500, 0, 1500), its tavern round its origin and your house at
    /// (30, 2, 30) of it; the port of Oasis at (4000, 0, 3000).
    /// </summary>
    public static partial class World
    {
        public static BoatRefs Sloop;
        public static BoatRefs Ketch;
        public static BoatRefs Trader;
        public static PurchasableBoat House;
        /// <summary>The room of your house: GameState.currentHouse while you are in it.</summary>
        public static Collider HouseRoom;
        /// <summary>The islands as the main scene holds them (Refs.islands): their ground, terrain and horizon.</summary>
        public static Transform BoneIsle;
        public static Transform GoldRock;
        public static CharacterController Body;
        public static Transform Observer;
        public static Camera Eyes;
        public static GoPointer Hand;

        internal static readonly Vector3 BoneAt = new Vector3(-470f, 0f, -280f);
        internal static readonly Vector3 GoldRockAt = new Vector3(2500f, 0f, 1500f);
        /// <summary>The keeper's mark and the way he faces, in Bone Isle's own space (as the plugin's Breeder has them).</summary>
        internal static readonly Vector3 KeeperMark = new Vector3(471.4f, 28.38f, 429.5f);
        internal static readonly Vector3 KeeperFaces = new Vector3(0.2f, 0f, 1f).normalized;
        internal static readonly Vector3 HouseAt = new Vector3(30f, 2f, 30f);

        /// <summary>A fresh world: the engine reset, then the game at 10 in the morning of day 1, you aboard the Sloop.</summary>
        public static void Build()
        {
            EngineHost.Reset();
            Chainloader.Reset();
            ResetGame();

            Refs.shiftingWorld = new GameObject("shifting world").transform;
            Game();
            BoneIsle = Island("Bone Isle", BoneAt, new Vector3(470f, 14.19f, 430f), new Vector3(180f, 28.38f, 140f));
            BoneTerrain(BoneIsle);
            GoldRock = Island("Gold Rock City", GoldRockAt, new Vector3(0f, -4f, 0f), new Vector3(120f, 12f, 120f));
            BuildHouse(GoldRock);
            Refs.islands = new Transform[40];
            Refs.islands[36] = BoneIsle;
            Refs.islands[1] = GoldRock;
            IslandDistanceTracker.instance.islands = new[]
            {
                Horizon(BoneIsle, new Vector3(470f, 0f, 430f)), Horizon(GoldRock, Vector3.zero)
            };

            Sloop = BuildSloop(Vector3.zero, 0f);
            Ketch = BuildKetch(new Vector3(30f, 0f, 0f), 0f);
            Trader = BuildTrader(new Vector3(-50f, 0f, -40f), 0f);
            BuildPlayer();
            Player.Board(Sloop);
        }

        /// <summary>The game's state as a new game has it.</summary>
        private static void ResetGame()
        {
            GameState.playing = true;
            GameState.currentlyLoading = false;
            GameState.loadingScenes = 0;
            GameState.day = 1;
            GameState.currentBoat = GameState.lastBoat = GameState.lastOwnedBoat = null;
            GameState.currentHouse = null;
            GameState.currentShipyard = null;
            GameState.distanceToLand = 0f;
            GameState.rainIntensity = 0f;
            GameState.onRatlines = GameState.sleeping = GameState.waitingForShift = false;
            GameState.modData = new System.Collections.Generic.Dictionary<string, string>();
            PlayerGold.currency = new[] { 0, 0, 1000 };
            Port.ports = new Port[0];
            RenderSettings.fogDensity = 0.002f;
            Wind.currentWind = new Vector3(0f, 0f, 6f);
            Crest.SampleHeightHelper.SeaLevel = 0f;
        }

        /// <summary>The game's own objects: the clock, the weather, the islands' tracker, the floating origin, the
        /// save, the notifications and their sounds, the fish of the sea, the day logs, the port of Oasis.</summary>
        private static void Game()
        {
            GameObject game = new GameObject("game");
            game.AddComponent<WorldTick>();
            game.AddComponent<Sun>().localTime = 10f;
            game.AddComponent<WeatherStorms>();
            game.AddComponent<IslandDistanceTracker>();
            game.AddComponent<FloatingOriginManager>().globeOrigin = new Vector3(-30f, 0f, 25f);
            game.AddComponent<SaveLoadManager>();
            game.AddComponent<NotificationUi>();
            game.AddComponent<UISoundPlayer>().source = game.AddComponent<AudioSource>();
            game.AddComponent<DayLogs>();
            GameObject kept = new GameObject("fish of these waters");
            kept.SetActive(false);
            ShipItemFood fish = Food("salmon", kept.transform, Vector3.zero);
            fish.sold = false;   // the sea's, until caught
            fish.gameObject.AddComponent<SaveablePrefab>();
            game.AddComponent<OceanFishes>().fishes = new[] { fish.gameObject };
            GameObject oasis = new GameObject("Oasis");
            oasis.transform.SetParent(Refs.shiftingWorld, false);
            oasis.transform.position = new Vector3(4000f, 0f, 3000f);
            oasis.AddComponent<Port>().portName = "Oasis";
        }

        /// <summary>An island of the main scene: its solid ground, a box from the sea bed up.</summary>
        private static Transform Island(string name, Vector3 at, Vector3 groundCentre, Vector3 groundSize)
        {
            GameObject island = new GameObject(name);
            island.transform.SetParent(Refs.shiftingWorld, false);
            island.transform.position = at;
            GameObject ground = Shown(island.transform, "ground", groundCentre, groundSize);
            ground.AddComponent<BoxCollider>();
            return island.transform;
        }

        private static IslandHorizon Horizon(Transform island, Vector3 centre)
        {
            GameObject seen = new GameObject(island.name + " horizon");
            seen.transform.SetParent(island, false);
            seen.transform.localPosition = centre;
            return seen.AddComponent<IslandHorizon>();
        }

        /// <summary>Bone Isle's terrain, 1000 m square at the island's origin: grass and "Sand Rocky" paint, and tufts of
        /// grass round the keeper's post.</summary>
        private static void BoneTerrain(Transform island)
        {
            GameObject go = new GameObject("terrain");
            go.transform.SetParent(island, false);
            TerrainData data = new TerrainData { size = new Vector3(1000f, 100f, 1000f) };
            data.terrainLayers = new[] { new TerrainLayer { name = "Grass" }, new TerrainLayer { name = "Sand Rocky" } };
            data.alphamapResolution = 512;
            data.detailPrototypes = new[] { new DetailPrototype() };
            data.SetDetailResolution(512, 16);
            int[,] tufts = new int[64, 64];
            for (int z = 0; z < 64; z++)
            {
                for (int x = 0; x < 64; x++)
                {
                    tufts[z, x] = 3;
                }
            }
            data.SetDetailLayer(200, 190, 0, tufts);   // cells of 1.95 m: x 390 to 515, z 371 to 496
            go.AddComponent<Terrain>().terrainData = data;
        }

        /// <summary>Your house on Gold Rock City: a room of 5.6 by 4.6 m on a floor 0.2 m over the ground, its door
        /// to the south; the room's trigger carries PurchasableBoat (a house, bought) and save number 20.</summary>
        private static void BuildHouse(Transform island)
        {
            GameObject house = new GameObject("your house");
            house.transform.SetParent(island, false);
            house.transform.localPosition = HouseAt;
            House = house.AddComponent<PurchasableBoat>();
            House.isHouse = true;
            House.purchased = true;
            house.AddComponent<SaveableObject>().sceneIndex = 20;
            BoxCollider room = house.AddComponent<BoxCollider>();
            room.isTrigger = true;
            room.center = new Vector3(0f, 1.4f, 0f);
            room.size = new Vector3(5.6f, 2.4f, 4.6f);
            HouseRoom = room;
            Solid(house.transform, "floor", new Vector3(0f, 0.1f, 0f), new Vector3(6f, 0.2f, 5f));
            Solid(house.transform, "wall", new Vector3(0f, 1.4f, 2.42f), new Vector3(6f, 2.4f, 0.16f));
            Solid(house.transform, "wall", new Vector3(-2.92f, 1.4f, 0f), new Vector3(0.16f, 2.4f, 5f));
            Solid(house.transform, "wall", new Vector3(2.92f, 1.4f, 0f), new Vector3(0.16f, 2.4f, 5f));
            Solid(house.transform, "wall", new Vector3(-1.75f, 1.4f, -2.42f), new Vector3(2.5f, 2.4f, 0.16f));
            Solid(house.transform, "wall", new Vector3(1.75f, 1.4f, -2.42f), new Vector3(2.5f, 2.4f, 0.16f));
            Solid(house.transform, "roof", new Vector3(0f, 2.7f, 0f), new Vector3(6.2f, 0.2f, 5.2f));
        }

        /// <summary>A box that is seen and stood on.</summary>
        internal static GameObject Solid(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            GameObject box = Shown(parent, name, centre, size);
            box.AddComponent<BoxCollider>();
            return box;
        }

        /// <summary>
        /// The player: the body (CharacterController, 1.8 m tall, its transform 0.9 m over the feet), the observer mirror
        /// at the same place, the eyes (Camera.main) 0.7 m over it, and the hand (GoPointer) with them.
        /// </summary>
        private static void BuildPlayer()
        {
            GameObject body = new GameObject("player");
            Body = body.AddComponent<CharacterController>();
            Body.height = 1.8f;
            Body.radius = 0.3f;
            Refs.charController = Body;
            Observer = new GameObject("observer mirror").transform;
            Refs.observerMirror = Observer;
            GameObject eyes = new GameObject("Main Camera");
            eyes.tag = "MainCamera";
            eyes.transform.SetParent(Observer, false);
            eyes.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            Eyes = eyes.AddComponent<Camera>();
            Hand = eyes.AddComponent<GoPointer>();
        }

        /// <summary>Bone Isle's scenery (scene 36), loaded the first time you go ashore there: its root at the island's
        /// origin, the lighthouse, and the ghost of its keeper ("shopkeeper", in "NPC Ghost") at the top of it.</summary>
        internal static void LoadBoneIsle()
        {
            if (SceneManager.GetSceneByBuildIndex(36).isLoaded)
            {
                return;
            }
            Transform root = Scenery(36, "Bone Isle", BoneIsle);
            Solid(root, "lighthouse", new Vector3(488f, 34.38f, 447f), new Vector3(3f, 12f, 3f));
            GameObject keeper = new GameObject("shopkeeper");
            keeper.transform.SetParent(root, false);
            keeper.transform.localPosition = new Vector3(488f, 40.38f, 447f);
            Man(keeper.transform, "NPC Ghost");
        }

        /// <summary>Gold Rock City's scenery (scene 1): the tavern round the island's origin, its floor the island's
        /// ground (2 m up); the rumour man, the bar's room board (Tavern.roomUI) and two tables "furniture_table_3".</summary>
        internal static void LoadGoldRock()
        {
            if (SceneManager.GetSceneByBuildIndex(1).isLoaded)
            {
                return;
            }
            Transform root = Scenery(1, "Gold Rock City", GoldRock);
            Solid(root, "tavern wall", new Vector3(0f, 3.5f, 5f), new Vector3(12f, 3f, 0.2f));
            Solid(root, "tavern wall", new Vector3(-6f, 3.5f, 0f), new Vector3(0.2f, 3f, 10f));
            Solid(root, "tavern wall", new Vector3(6f, 3.5f, 0f), new Vector3(0.2f, 3f, 10f));
            Solid(root, "tavern wall", new Vector3(-3.5f, 3.5f, -5f), new Vector3(5f, 3f, 0.2f));
            Solid(root, "tavern wall", new Vector3(3.5f, 3.5f, -5f), new Vector3(5f, 3f, 0.2f));
            Solid(root, "tavern roof", new Vector3(0f, 5.1f, 0f), new Vector3(12.4f, 0.2f, 10.4f));
            Solid(root, "bar", new Vector3(-2f, 2.55f, 3.6f), new Vector3(3f, 1.1f, 0.6f));
            Tavern bar = new GameObject("tavern").AddComponent<Tavern>();
            bar.transform.SetParent(root, false);
            bar.roomUI = new GameObject("room board");
            bar.roomUI.transform.SetParent(bar.transform, false);
            bar.roomUI.transform.localPosition = new Vector3(-2f, 3.2f, 3f);
            GameObject rumours = new GameObject("rumours man");
            rumours.transform.SetParent(root, false);
            rumours.transform.localPosition = new Vector3(2f, 2f, 1f);
            rumours.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            rumours.AddComponent<TavernRumorsDude>();
            Man(rumours.transform, "NPC Tavern");
            Table(root, "furniture_table_3", new Vector3(0.9f, 2f, 1f));
            Table(root, "furniture_table_3 (1)", new Vector3(-3f, 2f, -2f));
        }

        /// <summary>An island's scenery scene: loaded, its root (IslandSceneryScene) where the island is.</summary>
        private static Transform Scenery(int buildIndex, string name, Transform island)
        {
            Scene scene = EngineHost.AddScene(buildIndex, name);
            GameObject root = new GameObject(name + " scenery");
            SceneManager.MoveGameObjectToScene(root, scene);
            root.transform.position = island.position;
            root.AddComponent<IslandSceneryScene>();
            return root.transform;
        }

        /// <summary>A man model: a skinned body 1.8 m tall in a material of that name.</summary>
        private static void Man(Transform at, string material)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject body = new GameObject("body");
            body.transform.SetParent(at, false);
            body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            body.transform.localScale = new Vector3(0.5f, 1.8f, 0.3f);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = cube.GetComponent<MeshFilter>().sharedMesh;
            skin.sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
            Object.DestroyImmediate(cube);
        }

        /// <summary>A table 1.2 by 0.8 m, its top 0.78 m over the floor.</summary>
        private static void Table(Transform root, string name, Vector3 at)
        {
            GameObject table = new GameObject(name);
            table.transform.SetParent(root, false);
            table.transform.localPosition = at;
            Solid(table.transform, "top", new Vector3(0f, 0.75f, 0f), new Vector3(1.2f, 0.06f, 0.8f));
            foreach (Vector3 leg in new[] { new Vector3(-0.55f, 0f, -0.35f), new Vector3(0.55f, 0f, -0.35f), new Vector3(-0.55f, 0f, 0.35f), new Vector3(0.55f, 0f, 0.35f) })
            {
                Solid(table.transform, "leg", leg + new Vector3(0f, 0.36f, 0f), new Vector3(0.06f, 0.72f, 0.06f));
            }
        }
    }
}
