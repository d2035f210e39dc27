// Stand-in for UnityEngine's rendering side: Camera, the renderers, MeshFilter, Mesh, Material and Shader (they hold their data; Renderer.isVisible tests the main camera's view).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>
        /// The aspect ratio and the near and far clip distances are fixed constants here with no
        /// properties to change them, whereas Unity takes the aspect from the screen or target and
        /// lets the game set both clip planes.
        /// </summary>
        private const float Aspect = 16f / 9f;
        private const float Near = 0.3f;
        private const float Far = 1000f;

        public float fieldOfView { get; set; } = 60f;

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        // Whether a world point is in front of the camera, within its clip range and its field of view.
        internal bool Sees(Vector3 world)
        {
            Vector3 p = transform.InverseTransformDirection(world - transform.position);
            if (p.z < Near || p.z > Far)
            {
                return false;
            }
            float tanY = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return Math.Abs(p.y) <= p.z * tanY && Math.Abs(p.x) <= p.z * tanY * Aspect;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _ownMaterials;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                }
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // The renderer's own copies of its materials, made on first use.
        public Material material
        {
            get
            {
                OwnMaterials();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _ownMaterials = true;
            }
        }

        private void OwnMaterials()
        {
            if (_ownMaterials)
            {
                return;
            }
            _ownMaterials = true;
            for (int i = 0; i < _materials.Length; i++)
            {
                if (_materials[i] != null)
                {
                    _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                }
            }
        }

        // Enabled, on an active object in the scene, and in the main camera's view.
        public bool isVisible
        {
            get
            {
                Camera cam = Camera.main;
                // Only the transform's position is tested against the main camera's view in this
                // stub; Unity's isVisible is true whenever any camera, scene-view cameras
                // included, needs to render the object, even only for its shadows.
                return enabled && !IsDead && gameObject.activeInHierarchy && !gameObject.isAsset && cam != null && cam.Sees(transform.position);
            }
        }

        // The world box round the mesh's box (a point at the transform when there is no mesh).
        public Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh();
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 c = local.center;
                Vector3 e = local.extents;
                var world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }

        internal virtual Mesh LocalMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _mesh;
        private float[] _weights = new float[0];

        public Transform[] bones { get; set; } = new Transform[0];

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _weights = new float[value != null ? value.blendShapeCount : 0];
            }
        }

        public float GetBlendShapeWeight(int index) => _weights[index];

        public void SetBlendShapeWeight(int index, float value)
        {
            _weights[index] = value;
        }

        internal override Mesh LocalMesh() => _mesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // A mesh: its vertices, its box and the names of its blend shapes.
    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Builtins = new Dictionary<PrimitiveType, Mesh>();
        private readonly List<string> _blendShapes = new List<string>();
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public int vertexCount => _vertices.Length;
        public bool isReadable { get; internal set; } = true;
        // One a vertex, and one bind pose a bone of the renderer that uses it.
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int blendShapeCount => _blendShapes.Count;

        public int GetBlendShapeIndex(string blendShapeName) => _blendShapes.IndexOf(blendShapeName);

        /// <summary>
        /// Only the shape's name is kept: frameWeight and the delta arrays are ignored, and a
        /// repeated name adds nothing; Unity stores each frame's weight and deltas and adds a
        /// further frame to a shape that already exists.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_blendShapes.Contains(shapeName))
            {
                _blendShapes.Add(shapeName);
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // The engine's shared primitive meshes, a metre across.
        internal static Mesh Builtin(PrimitiveType type)
        {
            if (Builtins.TryGetValue(type, out Mesh mesh) && mesh != null)
            {
                return mesh;
            }
            mesh = new Mesh { name = type.ToString() };
            var corners = new List<Vector3>();
            if (type == PrimitiveType.Sphere)
            {
                for (int ring = 0; ring <= 8; ring++)
                {
                    float lat = Mathf.PI * ring / 8f;
                    for (int seg = 0; seg < 16; seg++)
                    {
                        float lon = 2f * Mathf.PI * seg / 16f;
                        corners.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * 0.5f);
                    }
                }
            }
            else
            {
                // Every primitive except the sphere gets the same eight corners of a one-metre
                // cube, so a plane, quad, capsule or cylinder has a cube's bounds here, unlike
                // Unity's flat ten-metre plane, flat quad and two-metre-tall capsule and cylinder.
                for (int i = 0; i < 8; i++)
                {
                    corners.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                }
            }
            mesh.vertices = corners.ToArray();
            Builtins[type] = mesh;
            return mesh;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    // A shader, known by name: Find gives the ones the game ships with.
    public sealed class Shader : Object
    {
        private static readonly string[] Shipped = { "Standard", "Sprites/Default", "UI/Default" };
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        internal Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            if (Found.TryGetValue(name, out Shader s) && s != null)
            {
                return s;
            }
            // Only the three names in Shipped resolve in this stub; Unity finds any shader that is
            // included in the build.
            if (Array.IndexOf(Shipped, name) < 0)
            {
                return null;
            }
            return Found[name] = new Shader(name);
        }
    }

    // A material: its shader and its named properties (colours, floats, vectors, textures), as set.
    public class Material : Object
    {
        private static Material _default;
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _vectors = new Dictionary<string, Vector4>(source._vectors);
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        // The material of a new primitive.
        internal static Material Default => _default != null ? _default : (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color c) ? c : Color.white;
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetInt(string property, int value) => _floats[property] = value;
        public void SetVector(string property, Vector4 value) => _vectors[property] = value;
        public void SetTexture(string property, Texture value) => _textures[property] = value;
        public Texture GetTexture(string property) => _textures.TryGetValue(property, out Texture t) ? t : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
