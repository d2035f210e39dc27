// Stand-in for UnityEngine.AssetBundle: reads a placeholder bundle, a plain text file of blank models (see assets/galrolin for the format), into assets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// A placeholder bundle. Each line is one thing: a material, a blank texture, an animator controller with its params and states,
    /// or a prefab with its nodes (a transform tree), animator, skinned and plain meshes. Assets are built when first asked for
    /// and kept; one that has been destroyed (Resources.UnloadAsset) is built again.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> _materials = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string[]> _textures = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string[]>> _controllers = new Dictionary<string, List<string[]>>();
        private readonly Dictionary<string, List<string[]>> _prefabs = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> _built = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle()
        {
        }

        /// <summary>The bundle in that file, or null (with an error logged) when there is none or it cannot be read.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            // Loading the same file again makes a second bundle here; Unity gives null and logs an
            // error while the first bundle is still loaded.
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            List<string[]> group = null;
            int number = 0;
            // The file is read as text lines, not in Unity's binary bundle format, so a bundle
            // built by Unity gives null and an error.
            foreach (string raw in File.ReadAllLines(path))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (w[0])
                {
                    case "material" when w.Length == 7:
                        bundle._materials[w[1]] = w;
                        break;
                    case "texture" when w.Length == 4:
                        bundle._textures[w[1]] = w;
                        break;
                    case "controller" when w.Length == 2:
                        bundle._controllers[w[1]] = group = new List<string[]>();
                        break;
                    case "prefab" when w.Length == 2:
                        bundle._prefabs[w[1]] = group = new List<string[]>();
                        break;
                    case "param":
                    case "state":
                    case "node":
                    case "animator":
                    case "skin":
                    case "mesh":
                        if (group == null) goto default;
                        group.Add(w);
                        break;
                    default:
                        Debug.LogError("The AssetBundle '" + path + "' can't be read: line " + number + " is not understood: " + line);
                        return null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!_built.TryGetValue(name, out Object asset) || asset == null)
            {
                // Only prefabs and textures can be loaded by name; a material or controller named
                // here gives null, although Unity's LoadAsset returns such assets.
                asset = _prefabs.TryGetValue(name, out List<string[]> prefab) ? BuildPrefab(prefab)
                    : _textures.TryGetValue(name, out string[] texture) ? BuildTexture(texture)
                    : null;
                if (asset == null) return null;
                _built[name] = asset;
            }
            return asset as T;
        }

        // A blank readable texture of one byte a texel.
        private static Texture2D BuildTexture(string[] w)
        {
            // The texture's texels are blank and its format is always R8, whatever format the
            // texture would have in a bundle built by Unity.
            var tex = new Texture2D(Int(w[2]), Int(w[3]), TextureFormat.R8, false);
            tex.name = Path.GetFileNameWithoutExtension(w[1]);
            return tex;
        }

        private Material BuildMaterial(string name)
        {
            string key = "material:" + name;
            if (_built.TryGetValue(key, out Object made) && made != null) return (Material)made;
            if (!_materials.TryGetValue(name, out string[] w)) throw new InvalidDataException("no material '" + name + "' in the bundle " + this.name);
            var mat = new Material(new Shader(w[2])) { name = name, color = new Color(Num(w[3]), Num(w[4]), Num(w[5]), Num(w[6])) };
            _built[key] = mat;
            return mat;
        }

        private RuntimeAnimatorController BuildController(string name)
        {
            string key = "controller:" + name;
            if (_built.TryGetValue(key, out Object made) && made != null) return (RuntimeAnimatorController)made;
            if (!_controllers.TryGetValue(name, out List<string[]> lines)) throw new InvalidDataException("no controller '" + name + "' in the bundle " + this.name);
            var ctrl = new RuntimeAnimatorController { name = name };
            foreach (string[] w in lines)
            {
                if (w[0] == "param")
                {
                    ctrl.FloatDefaults[w[1]] = Num(w[2]);
                    continue;
                }
                // state NAME VALUE|- loop|once FRAMES FPS [next=STATE] [speed=PARAM]
                var s = new AnimState
                {
                    Name = w[1],
                    Value = w[2] == "-" ? -1 : Int(w[2]),
                    Loop = w[3] == "loop",
                    Frames = Num(w[4]),
                    Fps = Num(w[5])
                };
                for (int i = 6; i < w.Length; i++)
                {
                    if (w[i].StartsWith("next=")) s.Next = w[i].Substring(5);
                    else if (w[i].StartsWith("speed=")) s.SpeedParam = w[i].Substring(6);
                }
                ctrl.States.Add(s);
            }
            _built[key] = ctrl;
            return ctrl;
        }

        // The prefab's tree of nodes, an asset: not in any scene until instantiated.
        private GameObject BuildPrefab(List<string[]> lines)
        {
            var nodes = new Dictionary<string, GameObject>();
            GameObject root = null;
            foreach (string[] w in lines)
            {
                switch (w[0])
                {
                    case "node":
                        var go = new GameObject(w[1], true);
                        if (w[2] != "-") go.transform.SetParent(nodes[w[2]].transform, false);
                        go.transform.localPosition = new Vector3(Num(w[3]), Num(w[4]), Num(w[5]));
                        nodes[w[1]] = go;
                        if (root == null) root = go;
                        break;
                    case "animator":
                        nodes[w[1]].AddComponent<Animator>().runtimeAnimatorController = BuildController(w[2]);
                        break;
                    case "skin":
                        var skin = nodes[w[1]].AddComponent<SkinnedMeshRenderer>();
                        var mesh = new Mesh { name = w[1] };
                        var bones = new List<Transform>();
                        for (int i = 3; i < w.Length; i++)
                        {
                            string[] list = w[i].Substring(w[i].IndexOf('=') + 1).Split(',');
                            if (w[i].StartsWith("bones="))
                            {
                                foreach (string b in list) bones.Add(nodes[b].transform);
                            }
                            else if (w[i].StartsWith("shapes="))
                            {
                                // Each blend shape is a single frame at weight 100 with no vertex
                                // deltas, and the mesh has no vertices, unlike a mesh imported
                                // into a real bundle.
                                foreach (string shape in list) mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], new Vector3[0], new Vector3[0]);
                            }
                        }
                        // One bind pose a bone, as an imported skinned mesh has.
                        mesh.bindposes = bones.ConvertAll(b => Matrix4x4.identity).ToArray();
                        skin.sharedMesh = mesh;
                        skin.bones = bones.ToArray();
                        skin.sharedMaterial = BuildMaterial(w[2]);
                        break;
                    case "mesh":
                        nodes[w[1]].AddComponent<MeshFilter>().sharedMesh = new Mesh { name = w[1] };
                        nodes[w[1]].AddComponent<MeshRenderer>().sharedMaterial = BuildMaterial(w[2]);
                        break;
                }
            }
            return root;
        }

        private static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static int Int(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
}
