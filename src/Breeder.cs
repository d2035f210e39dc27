/*
 * Builds a breeder's yard inside an island scene: a root object holding a kennel with two resting
 * dogs, a hut, a keeper copied from the scene's shopkeeper, a shepherd offered for sale, a priced
 * sign and a speech bubble. Build is the only entry point, and its order matters: it first strips
 * grass and paints a foot path into the island terrain's in-memory data, then places the kennel
 * and hut, then the keeper and everything parented to him. Each position is a scene-relative
 * constant, sometimes shifted by config offsets, that Ground drops onto the nearest collider
 * below. Every visible piece is handed to a KennelHours component with a flag, and the plugin
 * instance keeps the root, the copied man and the sale dog.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace GalroLin
{
    /// <summary>
    /// The dog breeder on Bone Isle: his kennel, his hut, his sign, the shepherd
    /// he offers and the path and bare ground around his post.
    /// </summary>
    internal static class Breeder
    {
        // Bone Isle's index in Refs.islands.
        internal const int IslandScene = 36;

        /// <summary>
        /// Depth, along the dog's local z, of the click box around the shepherd for sale.
        /// </summary>
        private const float ClickDepth = 0.75f;

        /// <summary>
        /// Built once by OldMan from the first ghost material it meets, then returned for every
        /// later ghost material on any renderer.
        /// </summary>
        private static Material _oldMan;

        // The keeper's post, in the island scene's coordinates.
        private static readonly Vector3 Mark = new Vector3(471.4f, 28.38f, 429.5f);

        /// <summary>
        /// The keeper's facing before the configured turn is added; Build normalizes it, so only
        /// its direction matters.
        /// </summary>
        private static readonly Vector3 Faces = new Vector3(0.2f, 0.0f, 1.0f);
        /// <summary>
        /// Scene-relative anchor of the kennel; Kennel replaces its height with the ground 3 m east
        /// of it.
        /// </summary>
        private static readonly Vector3 KennelAt = new Vector3(462.5f,
            28.38f, 431.6f);
        /// <summary>
        /// Scene-relative corner of the hut; Hut replaces its height with the highest ground found
        /// under the footprint.
        /// </summary>
        private static readonly Vector3 HutAt = new Vector3(455.2f, 28.9f, 427.5f);

        // The bare patch round the lighthouse, cleared of grass.
        private static readonly Vector2[] BareGround = new Vector2[]
        {
            new Vector2(475f, 425.95f),
            new Vector2(469.3f, 424.7f),
            new Vector2(468.5f, 434.9f),
            new Vector2(472.8f, 435.1f)
        };

        // The foot path from the keeper's post down the bank.
        private static readonly Vector2[] FootPath = new Vector2[]
        {
            new Vector2(471.9f, 430.6f),
            new Vector2(472.1f, 432.3f),
            new Vector2(471.7f, 433.85f),
            new Vector2(470.9f, 435.5f),
            new Vector2(469.6f, 437.15f),
            new Vector2(468f, 439.25f),
            new Vector2(466.55f, 441.3f),
            new Vector2(465f, 442.65f),
            new Vector2(463.1f, 443.8f)
        };

        /// <summary>
        /// MakeBubble uses entries 0 and 2 on their own when puppies are not switched on, so the
        /// growth line must stay at index 1.
        /// </summary>
        private static readonly string[] Speech = new string[]
        {
            "These are Aestrin Shepherds. Hold food and click her to feed her. Meat and fish fill her far more.",
            "She starts as a puppy, grows a step each season and is full grown in a year.",
            "She'll warn you when pirates are near. Once she's full grown and fed, they carry off one item less and half the coin."
        };

        /// <summary>
        /// Expects GalroLinPlugin.Instance to be set and scen to be the island scene's root.
        /// Positions are scene-relative, so the yard follows the scene wherever it sits in the
        /// world.
        /// </summary>
        internal static void Build(Transform scen)
        {
            GalroLinPlugin P = GalroLinPlugin.Instance;
            // Both the click boxes and the sign board go on this layer.
            int btn = GalroLinPlugin.WorldButtonLayer();
            GameObject root = new GameObject("GalroLin kennel yard");
            root.transform.SetParent(scen, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            // Kept on the plugin so the whole yard can be reached later through one object.
            P.BreederRoot = root;

            // Every visible piece is registered here with a flag; only the original shopkeeper
            // goes in with false, and everything built here goes in with true.
            KennelHours kennelHours = root.AddComponent<KennelHours>();
            // A failure while editing the terrain is logged and the rest of the yard is still
            // built.
            try
            {
                YardGround(scen); // before the keeper's legs go down on it
            }
            catch (Exception e)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the ground round the keeper was left as it is - " + e.Message);
            }

            Kennel(P, scen, root.transform, kennelHours);
            Hut(P, scen, root.transform);

            // Example: with both offsets at 0 the post is scen.position + (471.4, 28.38, 429.5);
            // BreederEast set to 1 moves it to x 472.4. The height is only a starting point,
            // because Ground re-seats it.
            Vector3 post = scen.position + Mark + new Vector3(P.BreederEast.Value, 0f, P.BreederNorth.Value);
            GameObject keeper = new GameObject("GalroLin breeder");
            keeper.transform.SetParent(root.transform, true);
            keeper.transform.position = Ground(post);
            // The keeper first looks along Faces, then turns BreederTurn degrees about the
            // vertical axis.
            keeper.transform.rotation = Quaternion.LookRotation(Faces.normalized, Vector3.up)
                                      * Quaternion.Euler(0f, P.BreederTurn.Value, 0f);

            // The keeper is a copy of the scene's shopkeeper, stripped of his
            // scripts and taken out of the ghost's colours.
            Transform shopkeeper = scen.Find("shopkeeper");
            if (shopkeeper != null)
            {
                // Cloning under an inactive holder keeps the copy inactive in the hierarchy, so
                // its scripts get no Awake or OnEnable before they are destroyed.
                GameObject hold = new GameObject("hold");
                hold.SetActive(false);
                hold.transform.SetParent(keeper.transform, false);
                GameObject man = UnityEngine.Object.Instantiate(shopkeeper.gameObject, hold.transform, false);
                man.name = "GalroLin breeder (man)";
                int gone = 0;
                // The true argument reaches inactive children too. DestroyImmediate removes each
                // script at once, before the copy is switched on.
                foreach (MonoBehaviour behaviour in man.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                    gone++;
                }
                // The keeper was parented keeping world space, so his own world scale stays one.
                man.transform.SetParent(keeper.transform, false);
                man.transform.localPosition = Vector3.zero;
                man.transform.localRotation = Quaternion.identity;
                // Using the shopkeeper's world scale as the copy's local scale therefore makes the
                // copy come out at the shopkeeper's size.
                man.transform.localScale = shopkeeper.transform.lossyScale;
                int garb = 0;
                foreach (Renderer skin in man.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers are forced on in case the original had some hidden.
                    skin.enabled = true;
                    Material[] m = skin.sharedMaterials;
                    bool clothed = false;
                    for (int i = 0; i < m.Length; i++)
                    {
                        // Only materials whose names start with "NPC Ghost" are swapped; the rest
                        // are kept as they are.
                        if (m[i] != null && m[i].name.StartsWith("NPC Ghost"))
                        {
                            m[i] = OldMan(m[i]);
                            clothed = true;
                        }
                    }
                    // sharedMaterials hands back a copy of the array, so edits take effect only
                    // when the array is assigned back, and that is done only when something
                    // changed.
                    if (clothed)
                    {
                        skin.sharedMaterials = m;
                        garb++;
                    }
                }
                // Switches the copy on even when the shopkeeper was inactive at the moment it was
                // cloned.
                man.SetActive(true);
                // Destroy is deferred to the end of the frame, and the copy has already been moved
                // out, so only the empty holder goes.
                UnityEngine.Object.Destroy(hold);
                // Trigger box centred 0.9 m up and 1.85 m tall, so it covers the keeper from about
                // 0.03 m to 1.83 m above his feet.
                kennelHours.Add(Clickable(keeper.transform, btn, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.85f, 0.5f)), true);
                P.BreederMan = man;
                kennelHours.Add(man, true);
                kennelHours.Add(shopkeeper.gameObject, false);
                GalroLinPlugin.Log.LogInfo("GalroLin: the keeper is a copy of '" + shopkeeper.name + "' (" + gone +
                                            " script(s) taken off him, " + garb + " part(s) out of the ghost's colours); " +
                                            "the ghost keeps the tower, at night only.");
            }
            else
            {
                // With no shopkeeper, BreederMan stays unset, so the speech bubble gets no man to
                // attach to.
                GalroLinPlugin.Log.LogWarning("GalroLin: no man at the top of Bone Isle's lighthouse to copy - the puppy and the sign stand there alone.");
            }

            // When this test fails, Kennel also skips both of its residents.
            if (P.Prefab != null)
            {
                GameObject dog = UnityEngine.Object.Instantiate(P.PupForSale, keeper.transform, false);
                dog.name = "GalroLin breeder's shepherd";
                // Sets the dog 0.85 m to the keeper's right and 0.45 m ahead of him, turned 25
                // degrees to his left.
                dog.transform.localPosition = new Vector3(0.85f, 0f, 0.45f);
                dog.transform.localRotation = Quaternion.Euler(0f, -25f, 0f);
                dog.transform.localScale = Vector3.one * P.BreederSize;
                P.BreederDog = dog;
                // Re-seated after scaling, because the local offset alone can leave it above or
                // below uneven ground.
                dog.transform.position = Ground(dog.transform.position);
                Animator animator = dog.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // Root motion is off so the animation cannot move the dog off its spot.
                    animator.applyRootMotion = false;
                    animator.SetInteger("State", 2);
                }
                // The click box is a child of the dog, so it lives and hides with the dog and is
                // not registered on its own.
                Clickable(dog.transform, btn, new Vector3(0f, 0.45f, 0.05f), new Vector3(0.4f, 0.9f, ClickDepth));
                kennelHours.Add(dog, true);
            }

            // The sign, at his elbow.
            Material wood = GalroLinPlugin.Plain(new Color(0.30f, 0.21f, 0.15f), 0.10f);
            // Both materials come from the plugin's Plain helper, one for the wooden post and one
            // for the paper board.
            Material paper = GalroLinPlugin.Plain(new Color(0.76f, 0.69f, 0.55f), 0.06f);
            GameObject sign = new GameObject("GalroLin breeder's sign");
            sign.transform.SetParent(keeper.transform, false);
            sign.transform.localPosition = new Vector3(-0.95f, 0f, 0.25f);
            // Grounded before being turned; the turn is about its own origin, so the grounded
            // position holds.
            sign.transform.position = Ground(sign.transform.position);
            sign.transform.localRotation = Quaternion.Euler(0f, 190f, 0f);
            // A 1.44 m post centred 0.72 m up, so its foot sits on the sign's grounded origin.
            Box(sign.transform, "post", new Vector3(0f, 0.72f, 0.03f), new Vector3(0.08f, 1.44f, 0.08f), wood);
            // The board spans roughly 1.03 m to 1.47 m above the ground. As a cube primitive it
            // keeps its BoxCollider, which lets it be clicked.
            GameObject board = Box(sign.transform, "board", new Vector3(0f, 1.25f, 0f), new Vector3(0.92f, 0.44f, 0.04f), paper);
            Font f = GalroLinPlugin.GameFont();
            // The same text is drawn three times, 1.3 mm apart sideways, which thickens the
            // strokes.
            foreach (float along in new[] { -0.0013f, 0f, 0.0013f })
            {
                GameObject words = new GameObject("text");
                words.transform.SetParent(sign.transform, false);
                // The board is 0.04 m deep around z 0, so its face is at -0.02 and the text at
                // -0.024 sits just in front of it.
                words.transform.localPosition = new Vector3(along, 1.25f, -0.024f);
                TextMesh text = words.AddComponent<TextMesh>();
                // The price is read once, at build time, and never shown below zero: a configured
                // price of -5 reads "0 Crowns".
                text.text = "BONE ISLE KENNEL\nPuppies for sale\n" + Mathf.Max(0, P.Price.Value) + " Crowns";
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontSize = 88;
                text.characterSize = 0.009f;
                text.color = Color.black;
                if (f != null)
                {
                    text.font = f;
                    Material tm = GalroLinPlugin.TextMat(f);
                    // The text material is swapped only when both the game font and its material
                    // were found; otherwise TextMesh keeps its defaults.
                    if (tm != null) words.GetComponent<MeshRenderer>().sharedMaterial = tm;
                }
            }
            // The board gets the same buy and look callbacks as the click boxes, so clicking the
            // sign also buys.
            board.layer = btn;
            DogButton button = board.AddComponent<DogButton>();
            button.click = P.BuyClick;
            button.look = P.BreederLook;

            // Must run after the keeper copy is made, because MakeBubble reads BreederMan from the
            // plugin.
            MakeBubble(P, keeper.transform, f);
            GalroLinPlugin.Log.LogInfo("GalroLin: the keeper of the Bone Isle light stands at " + keeper.transform.position.ToString("F1") +
                                        " (ground " + (keeper.transform.position.y - scen.position.y).ToString("F2") +
                                        ", the terrain's terrace is 28.38).");
        }

        /// <summary>
        /// Places the kennel, clears grass under it, gives it invisible colliders and puts a grown
        /// dog and a sleeping pup inside. With no kennel prefab nothing is built; with no dog
        /// prefab the kennel stands empty.
        /// </summary>
        private static void Kennel(GalroLinPlugin P, Transform scen, Transform yard, KennelHours hours)
        {
            if (P.KennelPrefab == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the bundle holds no kennel.");
                return;
            }
            GameObject kennel = UnityEngine.Object.Instantiate(P.KennelPrefab, yard, false);
            kennel.name = "GalroLin kennel";
            Vector3 at = scen.position + KennelAt;
            // Height is taken 3 m east of the anchor, the middle of the kennel's 6.1 m wide body.
            at.y = Ground(at + new Vector3(3f, 0f, 0f)).y;
            kennel.transform.position = at;
            kennel.transform.rotation = Quaternion.identity;
            // World rectangle from 0.35 m west to 6.35 m east and from 3.95 m south to 3.25 m
            // north of the anchor, which covers the body and its run.
            ClearGrass(at + new Vector3(-0.35f, 0f, -3.95f), at + new Vector3(6.35f, 0f, 3.25f));
            // Main body, from about z -0.05 to 3.05. With no rotation, the box sizes line up with
            // the world axes.
            Solid(kennel.transform, new Vector3(3f, 1.2f, 1.5f), new Vector3(6.1f, 3.2f, 3.1f));
            // Three low walls close the run south of the body on its west, south and east sides;
            // the body closes the north.
            Solid(kennel.transform, new Vector3(-0.08f, 0.55f, -1.85f), new Vector3(0.16f, 1.3f, 3.75f));
            Solid(kennel.transform, new Vector3(3f, 0.55f, -3.68f), new Vector3(6.32f, 1.3f, 0.16f));
            Solid(kennel.transform, new Vector3(6.08f, 0.55f, -1.85f), new Vector3(0.16f, 1.3f, 3.75f));
            if (P.Prefab == null)
            {
                return;
            }
            // The grown dog uses GrownSize and the pup uses BreederSize; the pose names and State
            // values are passed straight on to Resident.
            Resident(P.Prefab, kennel.transform, "dam", new Vector3(3.5f, 0f, -1.7f), 125f, P.GrownSize, "AlertRelaxed", 3, hours);
            Resident(P.PupForSale, kennel.transform, "pup", new Vector3(4.35f, 0f, -1.15f), 80f, P.BreederSize, "Sleep", 4, hours);
        }

        /// <summary>
        /// Places the hut on the highest ground found under its footprint, adds two colliders and
        /// clears the grass around it.
        /// </summary>
        private static void Hut(GalroLinPlugin P, Transform scen, Transform yard)
        {
            if (P.HutPrefab == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the bundle holds no hut.");
                return;
            }
            Vector3 at = scen.position + HutAt;
            // If Ground hits nothing at any sample, it returns the point unchanged, so the hut
            // falls back to HutAt's own height.
            float top = float.MinValue;
            // The four corners of a 4.2 by 5.2 m footprint west and north of the anchor, plus the
            // middle of its east edge.
            foreach (Vector3 corner in new[]
                     {
                         new Vector3(0f, 0f, 0f), new Vector3(-4.2f, 0f, 0f), new Vector3(0f, 0f, 5.2f),
                         new Vector3(-4.2f, 0f, 5.2f), new Vector3(0f, 0f, 2.6f)
                     })
            {
                top = Mathf.Max(top, Ground(at + corner).y);
            }
            // Using the highest sample keeps any sampled ground from poking up through the floor;
            // the 4 cm drop sinks the floor slightly.
            at.y = top - 0.04f;
            GameObject hut = UnityEngine.Object.Instantiate(P.HutPrefab, yard, false);
            hut.name = "GalroLin keeper's hut";
            hut.transform.position = at;
            // The hut is turned -90 degrees, so the Solid offsets below turn with it, while the
            // grass rectangle uses world offsets.
            hut.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            Solid(hut.transform, new Vector3(2.6f, 1.5f, 2.1f), new Vector3(5.4f, 3.7f, 4.4f));
            Solid(hut.transform, new Vector3(4.32f, 0.2f, -0.34f), new Vector3(1.24f, 0.56f, 0.3f));
            ClearGrass(at + new Vector3(-4.7f, 0f, -0.5f), at + new Vector3(0.8f, 0f, 5.7f));
            GalroLinPlugin.Log.LogInfo("GalroLin: the keeper's hut stands on ground " + (at.y - scen.position.y).ToString("F2") +
                                        " (the files read 28.93 to 29.31 there).");
        }

        /// <summary>
        /// Returns null when the island list is missing, its slot is empty or out of range (the
        /// exception is swallowed), or the island holds no Terrain. Each caller looks it up afresh.
        /// </summary>
        private static Terrain BoneTerrain()
        {
            try
            {
                if (Refs.islands != null && Refs.islands[IslandScene] != null)
                {
                    return Refs.islands[IslandScene].GetComponentInChildren<Terrain>();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // Clears the grass off the bare patch and the path, and paints the path
        // into a doubled-resolution copy of the island's splat map (in memory).
        private static void YardGround(Transform scen)
        {
            Terrain terrain = BoneTerrain();
            if (terrain == null || terrain.terrainData == null)
            {
                return;
            }
            TerrainData data = terrain.terrainData;
            // At 1024 or more the whole step is skipped, grass clearing included, which keeps the
            // doubled map below 2048.
            int res = data.alphamapResolution;
            int layers = data.alphamapLayers;
            if (res >= 1024)
            {
                return;
            }
            Stopwatch clock = Stopwatch.StartNew();
            Vector3 origin = terrain.transform.position;
            Vector3 size = data.size;
            // The scene's x and z are subtracted from cell centres so they can be compared with
            // the scene-relative BareGround and FootPath.
            Vector2 off = new Vector2(scen.position.x, scen.position.z);
            // The rectangle only limits the cells visited. Each cell centre is then jittered by up
            // to about 0.4 m with Perlin noise before the polygon test, which gives the bare patch
            // a ragged edge.
            ClearGrass(scen.position + new Vector3(467.5f, 0f, 424f), scen.position + new Vector3(476f, 0f, 436f), p =>
            {
                Vector2 local = p - off;
                local.x += (Mathf.PerlinNoise(p.x * 0.9f, p.y * 0.9f) - 0.5f) * 0.8f;
                local.y += (Mathf.PerlinNoise(p.x * 0.9f + 17f, p.y * 0.9f + 5f) - 0.5f) * 0.8f;
                return Inside(BareGround, local);
            });
            // Clears every tuft whose cell centre lies within 1 m of the path line; the rectangle
            // encloses all the path points.
            ClearGrass(scen.position + new Vector3(461.5f, 0f, 429f), scen.position + new Vector3(473.5f, 0f, 445.5f),
                       p => LineDistance(FootPath, p - off) < 1f);

            // Takes the first name in this order that exists among the terrain's layers, so Sand
            // Rocky wins over Sand Cracked and Dirt; indices at or past alphamapLayers are not
            // used.
            int sand = -1;
            TerrainLayer[] kinds = data.terrainLayers;
            foreach (string wanted in new[] { "Sand Rocky", "Sand Cracked", "Dirt" })
            {
                for (int i = 0; kinds != null && i < kinds.Length && i < layers && sand < 0; i++)
                {
                    if (kinds[i] != null && kinds[i].name == wanted)
                    {
                        sand = i;
                    }
                }
                if (sand >= 0)
                {
                    break;
                }
            }
            if (sand < 0)
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: Bone Isle's ground has no sand paint for the path - no path painted.");
                return;
            }

            // The whole map is read and doubled before any change, and is written back in one call
            // at the end.
            float[,,] alpha = Finer(data.GetAlphamaps(0, 0, res, res), res, layers);
            int fine = res * 2;
            int painted = 0;
            // Cell sizes are measured at the doubled resolution, because the painting is done on
            // the finer map.
            float cellX = size.x / fine;
            float cellZ = size.z / fine;
            float reach = 1.1f;
            // Column and row window covering the path's rectangle, clamped to the map. Alphamap
            // arrays are indexed as [row (z), column (x)].
            int x0 = Mathf.Clamp(Mathf.FloorToInt((off.x + 461.5f - origin.x) / cellX), 0, fine - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((off.x + 473.5f - origin.x) / cellX), 0, fine - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((off.y + 429f - origin.z) / cellZ), 0, fine - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((off.y + 445.5f - origin.z) / cellZ), 0, fine - 1);
            Vector2 end = FootPath[FootPath.Length - 1];
            for (int row = z0; row <= z1; row++)
            {
                for (int col = x0; col <= x1; col++)
                {
                    Vector2 cell = new Vector2(origin.x + (col + 0.5f) * cellX - off.x, origin.z + (row + 0.5f) * cellZ - off.y);
                    // Distance to the path, jittered by up to about 0.225 m either way so the path
                    // edge wanders.
                    float dist = LineDistance(FootPath, cell) +
                                 (Mathf.PerlinNoise(cell.x * 1.4f + 5.1f, cell.y * 1.4f + 9.7f) - 0.5f) * 0.45f;
                    if (dist >= reach)
                    {
                        continue;
                    }
                    // Full strength up to 0.65 m, easing to nothing at 1.1 m, then scaled by noise
                    // between 0.7 and 0.9 and faded over the last 3 m before the path's end.
                    // Example: a cell 0.3 m from the line and 6 m from the end, with noise 0.5,
                    // gets 1 × 0.8 × 1 = 0.8.
                    float weight = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, reach, dist)))
                                   * (0.7f + 0.2f * Mathf.PerlinNoise(cell.x * 2.3f + 31f, cell.y * 2.3f + 2f))
                                   * Mathf.Clamp01(Vector2.Distance(cell, end) / 3f);
                    // Scaling every layer by 1 - weight and adding weight to sand keeps each
                    // cell's layers summing to one when they did before: with weight 0.8 the old
                    // layers keep 20% and sand gains 0.8.
                    for (int layer = 0; layer < layers; layer++)
                    {
                        alpha[row, col, layer] *= 1f - weight;
                    }
                    alpha[row, col, sand] += weight;
                    painted++;
                }
            }
            // The resolution must match the doubled array before it is written. Nothing is saved,
            // so the change lasts only while the data is loaded.
            data.alphamapResolution = fine;
            data.SetAlphamaps(0, 0, alpha);
            GalroLinPlugin.Log.LogInfo("GalroLin: the keeper's foot path painted, " + painted + " cell(s) of '" + kinds[sand].name +
                                        "', in " + clock.ElapsedMilliseconds + " ms. In memory only.");
        }

        /// <summary>
        /// Even-odd test: walks each edge from j to i and flips the result whenever the edge
        /// crosses the horizontal line through p to the right of p. An odd count of crossings means
        /// inside.
        /// </summary>
        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            int i = 0;
            int j = poly.Length - 1;
            while (i < poly.Length)
            {
                // The first condition holds only when the edge's ends lie on opposite sides of
                // p.y, so the division below never divides by zero.
                if (poly[i].y > p.y != poly[j].y > p.y &&
                    p.x < poly[j].x + (poly[i].x - poly[j].x) * (p.y - poly[j].y) / (poly[i].y - poly[j].y))
                {
                    inside = !inside;
                }
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// Shortest distance from p to a polyline: projects p onto each segment, clamps the
        /// projection to the segment's ends and keeps the minimum. With fewer than two points it
        /// returns float.MaxValue.
        /// </summary>
        private static float LineDistance(Vector2[] line, Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < line.Length; i++)
            {
                Vector2 step = line[i + 1] - line[i];
                best = Mathf.Min(best, Vector2.Distance(p, line[i] + step * Mathf.Clamp01(Vector2.Dot(p - line[i], step) / step.sqrMagnitude)));
            }
            return best;
        }

        // Doubles a splat map's resolution by bilinear sampling.
        private static float[,,] Finer(float[,,] src, int n0, int layers)
        {
            // Maps each fine cell centre back to a source coordinate: row 0 gives -0.25 and is
            // clamped to copy source row 0; row 1 gives 0.25 (a quarter of the way to row 1); row
            // 2 gives 0.75.
            int n = n0 * 2;
            float[,,] dst = new float[n, n, layers];
            for (int row = 0; row < n; row++)
            {
                float r = (row + 0.5f) * 0.5f - 0.5f;
                int r0 = Mathf.Clamp(Mathf.FloorToInt(r), 0, n0 - 1);
                // At the last source row and column, r1 and c1 stay on the same row or column, so
                // the far edge copies itself.
                int r1 = Mathf.Min(n0 - 1, r0 + 1);
                float fr = Mathf.Clamp01(r - r0);
                for (int col = 0; col < n; col++)
                {
                    float c = (col + 0.5f) * 0.5f - 0.5f;
                    int c0 = Mathf.Clamp(Mathf.FloorToInt(c), 0, n0 - 1);
                    int c1 = Mathf.Min(n0 - 1, c0 + 1);
                    float fc = Mathf.Clamp01(c - c0);
                    // The four weights always add to one, so each cell's layer totals carry over
                    // unchanged from the source.
                    float w00 = (1f - fc) * (1f - fr);
                    float w01 = fc * (1f - fr);
                    float w10 = (1f - fc) * fr;
                    float w11 = fc * fr;
                    for (int layer = 0; layer < layers; layer++)
                    {
                        dst[row, col, layer] = src[r0, c0, layer] * w00 + src[r0, c1, layer] * w01 +
                                               src[r1, c0, layer] * w10 + src[r1, c1, layer] * w11;
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// Zeroes detail (grass) density inside a world-space x/z rectangle on every detail layer.
        /// The optional test receives each cell centre in world x and z, not scene-relative
        /// coordinates, which is why YardGround subtracts the scene offset.
        /// </summary>
        private static void ClearGrass(Vector3 from, Vector3 to, Func<Vector2, bool> only = null)
        {
            Terrain terrain = BoneTerrain();
            if (terrain == null || terrain.terrainData == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: no terrain found on Bone Isle - the grass stays.");
                return;
            }
            TerrainData data = terrain.terrainData;
            Vector3 origin = terrain.transform.position;
            Vector3 size = data.size;
            int width = data.detailWidth;
            int height = data.detailHeight;
            int kinds = data.detailPrototypes != null ? data.detailPrototypes.Length : 0;
            int cleared = 0;
            if (width <= 0 || height <= 0 || kinds <= 0)
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: Bone Isle's terrain holds no detail plants to clear.");
                return;
            }
            int x0 = Mathf.Clamp(Mathf.FloorToInt((from.x - origin.x) / size.x * width), 0, width - 1);
            // The end index is exclusive and at least one past the start, so at least one column
            // and one row are always read.
            int x1 = Mathf.Clamp(Mathf.CeilToInt((to.x - origin.x) / size.x * width), x0 + 1, width);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((from.z - origin.z) / size.z * height), 0, height - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((to.z - origin.z) / size.z * height), z0 + 1, height);
            float cellX = size.x / width;
            float cellZ = size.z / height;
            for (int kind = 0; kind < kinds; kind++)
            {
                // Returns the block as [row (z), column (x)], which matches the loops below.
                int[,] layer = data.GetDetailLayer(x0, z0, x1 - x0, z1 - z0, kind);
                bool changed = false;
                for (int row = 0; row < z1 - z0; row++)
                {
                    for (int col = 0; col < x1 - x0; col++)
                    {
                        if (layer[row, col] == 0)
                        {
                            continue;
                        }
                        if (only == null || only(new Vector2(origin.x + (x0 + col + 0.5f) * cellX, origin.z + (z0 + row + 0.5f) * cellZ)))
                        {
                            // Counts the density removed, not the cells, so one cell can add
                            // several tufts.
                            cleared += layer[row, col];
                            layer[row, col] = 0;
                            changed = true;
                        }
                    }
                }
                // Only layers that lost something are written back.
                if (changed)
                {
                    data.SetDetailLayer(x0, z0, kind, layer);
                }
            }
            GalroLinPlugin.Log.LogInfo("GalroLin: " + cleared + " tuft(s) of grass cleared over " + (x1 - x0) + " x " + (z1 - z0) +
                                        " cells (each " + cellX.ToString("F2") + " m), " + kinds + " kinds of plant.");
        }

        // The keeper's own colours in place of the ghost's.
        private static Material OldMan(Material ghost)
        {
            if (_oldMan != null)
            {
                return _oldMan;
            }
            Material m = new Material(ghost);
            m.name = "GalroLin keeper";
            m.SetFloat("_Emission", 0f);
            m.SetFloat("_Smoothness", 0.2f);
            m.SetColor("_Color_Hair", new Color(0.95f, 0.94f, 0.9f, 0f));
            m.SetColor("_Color_Stubble", new Color(0.84f, 0.74f, 0.67f, 1f));
            m.SetColor("_Color_Skin", new Color(0.89f, 0.73f, 0.63f, 0f));
            m.SetColor("_Color_Scar", new Color(0.93f, 0.69f, 0.59f, 0f));
            m.SetColor("_Color_Primary", new Color(0.84f, 0.97f, 1f, 0f));
            m.SetColor("_Color_Secondary", new Color(0.4f, 0.45f, 0.33f, 0f));
            m.SetColor("_Color_Leather_Primary", new Color(0.31f, 0.21f, 0.16f, 0f));
            m.SetColor("_Color_Leather_Secondary", new Color(0.37f, 0.33f, 0.28f, 0f));
            m.SetColor("_Color_Metal_Dark", new Color(0.14f, 0.15f, 0.24f, 0f));
            _oldMan = m;
            return m;
        }

        /// <summary>
        /// Hangs the speech bubble 2.15 m above the keeper and gives it the lines to say and the
        /// copied man.
        /// </summary>
        private static void MakeBubble(GalroLinPlugin P, Transform root, Font font)
        {
            KeeperSpeech speech = MakeSpeech("GalroLin keeper's speech", root, new Vector3(0f, 2.15f, 0f), font);
            speech.Lines = P.StartsPuppy.Value ? Speech : new[] { Speech[0], Speech[2] };
            speech.Man = P.BreederMan;
        }

        /// <summary>
        /// Builds a speech holder with a hidden bubble made of a dark back, a small tail and white
        /// text, then hands those parts to a KeeperSpeech on the holder. It is internal, so callers
        /// outside this class can build bubbles too.
        /// </summary>
        internal static KeeperSpeech MakeSpeech(string name, Transform root, Vector3 localAt, Font font)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root, false);
            holder.transform.localPosition = localAt;
            GameObject bubble = new GameObject("bubble");
            bubble.transform.SetParent(holder.transform, false);
            Material dark = GalroLinPlugin.Plain(new Color(0.03f, 0.03f, 0.03f), 0.02f);
            GameObject back = Box(bubble.transform, "board", Vector3.zero, Vector3.one, dark);
            // The cube's collider is removed so the bubble does not take clicks or stop Ground's
            // raycasts.
            UnityEngine.Object.Destroy(back.GetComponent<BoxCollider>());
            GameObject tail = Box(bubble.transform, "tail", Vector3.zero, new Vector3(0.11f, 0.11f, 0.012f), dark);
            UnityEngine.Object.Destroy(tail.GetComponent<BoxCollider>());
            // Turning the square tail 45 degrees about its facing axis makes it read as a diamond
            // point.
            tail.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            GameObject words = new GameObject("text");
            words.transform.SetParent(bubble.transform, false);
            words.transform.localPosition = new Vector3(0f, 0f, -0.012f);
            TextMesh text = words.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = 44;
            text.characterSize = 0.0135f;
            text.color = Color.white;
            if (font != null)
            {
                text.font = font;
                Material tm = GalroLinPlugin.TextMat(font);
                if (tm != null) words.GetComponent<MeshRenderer>().sharedMaterial = tm;
            }
            KeeperSpeech speech = holder.AddComponent<KeeperSpeech>();
            speech.Bubble = bubble;
            speech.Back = back.transform;
            speech.Tail = tail.transform;
            speech.Words = text;
            // The bubble starts hidden; KeeperSpeech holds the reference it needs to show it.
            bubble.SetActive(false);
            return speech;
        }

        /// <summary>
        /// Places one kennel dog, grounds it and registers it. If the dog has an animator, it is
        /// held in place with the given State value and starts the named pose at a random point.
        /// </summary>
        private static void Resident(GameObject prefab, Transform kennel, string name, Vector3 at, float yaw, float size,
                                     string pose, int state, KennelHours hours)
        {
            GameObject dog = UnityEngine.Object.Instantiate(prefab, kennel, false);
            dog.name = "GalroLin kennel's " + name;
            dog.transform.localPosition = at;
            dog.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            dog.transform.localScale = Vector3.one * size;
            // Grounded after scaling, so the dog's feet meet uneven floor or terrain.
            dog.transform.position = Ground(dog.transform.position);
            hours.Add(dog, true);
            Animator animator = dog.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return;
            }
            animator.applyRootMotion = false;
            // Off-screen, the animator stops updating the dog's bones.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            animator.SetInteger("State", state);
            // A random start time keeps several dogs from breathing in step.
            animator.Play(pose, 0, UnityEngine.Random.value);
        }

        /// <summary>
        /// An invisible, non-trigger box collider that blocks walking and catches Ground's
        /// raycasts; it has no renderer and stays on the parent's default layer.
        /// </summary>
        private static void Solid(Transform parent, Vector3 centre, Vector3 size)
        {
            GameObject solid = new GameObject("solid");
            solid.transform.SetParent(parent, false);
            BoxCollider box = solid.AddComponent<BoxCollider>();
            box.center = centre;
            box.size = size;
        }

        /// <summary>
        /// An invisible trigger box on the button layer that buys on click. Ground ignores
        /// triggers, so these boxes never change where things are set down.
        /// </summary>
        private static GameObject Clickable(Transform parent, int layer, Vector3 centre, Vector3 size)
        {
            GameObject click = new GameObject("click to buy");
            click.transform.SetParent(parent, false);
            click.layer = layer;
            click.AddComponent<MeshFilter>();
            // The renderer is added but switched off, so the box has no visible shape.
            click.AddComponent<MeshRenderer>().enabled = false;
            BoxCollider box = click.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = centre;
            box.size = size;
            DogButton button = click.AddComponent<DogButton>();
            button.click = GalroLinPlugin.Instance.BuyClick;
            button.look = GalroLinPlugin.Instance.BreederLook;
            return click;
        }

        /// <summary>
        /// A cube primitive carrying its own BoxCollider. MakeSpeech strips that collider, while
        /// the sign keeps it for clicking.
        /// </summary>
        private static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size, Material m)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = at;
            box.transform.localScale = size;
            box.GetComponent<MeshRenderer>().sharedMaterial = m;
            return box;
        }

        // The nearest solid surface under a point, ignoring triggers and the player.
        private static Vector3 Ground(Vector3 w)
        {
            float nearest = float.MaxValue;
            Vector3 point = w;
            // Casts 10 m down from 3 m above the point, so it finds surfaces from 3 m above to 7 m
            // below; the nearest hit is the highest surface. If nothing is hit, the point is
            // returned unchanged.
            foreach (RaycastHit hit in Physics.RaycastAll(w + Vector3.up * 3f, Vector3.down, 10f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider != Refs.charController && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    point = hit.point;
                }
            }
            return point;
        }
    }
}
