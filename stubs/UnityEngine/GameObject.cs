// Stand-in for UnityEngine's GameObject: components, activity, layer, tag, scene, primitives.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every GameObject that is not destroyed, in order of making (assets too).
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private readonly Transform _transform;
        private bool _activeSelf = true;
        private bool _asset;
        private string _tag = "Untagged";
        // The scene of a root object (children take their root's).
        private SceneData _scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        // An asset (a bundle's prefab): never updated nor found in the scenes, until instantiated.
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            _asset = asset;
            if (!asset)
            {
                _scene = SceneManager.GetActiveScene().Data;
            }
            _transform = (Transform)Attach(typeof(Transform));
            All.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored as the layer here, while Unity rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => _tag;
            // Any other string is accepted as a tag here, while Unity throws when the tag is not
            // defined in the project's tag list.
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag simply gives false here, where
        /// Unity also reports it as an error.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        // Loaded from a bundle and never instantiated: counts for the whole tree below.
        internal bool isAsset
        {
            get
            {
                for (Transform t = _transform; t != null; t = t.parent)
                {
                    if (t.gameObject._asset)
                    {
                        return true;
                    }
                }
                return false;
            }
            set => _asset = value;
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return !destroyed;
            }
        }

        public Scene scene => new Scene(isAsset ? null : _transform.root.gameObject._scene);

        internal SceneData SceneData => _transform.root.gameObject._scene;

        internal void MoveToScene(Scene scene)
        {
            _scene = scene.Data;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy)
            {
                if (!value)
                {
                    StopTreeCoroutines();
                }
                WakeTree();
            }
        }

        // Sets activeSelf without running any behaviour (for copies under construction).
        internal void SetActiveQuiet(bool value)
        {
            _activeSelf = value;
        }

        // Awake for behaviours that now first stand active, then OnEnable / OnDisable wherever that changed.
        internal void WakeTree()
        {
            foreach (Behaviour b in _transform.Collect<Behaviour>(true))
            {
                b.Wake();
                b.Refresh();
            }
        }

        private void StopTreeCoroutines()
        {
            foreach (MonoBehaviour m in _transform.Collect<MonoBehaviour>(true))
            {
                m.StopAllCoroutines();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adds what the class's [RequireComponent] names first; Awake and OnEnable run at once on an active object.
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (need.m_Type0 != null && GetComponent(need.m_Type0) == null)
                {
                    AddComponent(need.m_Type0);
                }
            }
            Component c = Attach(componentType);
            if (c is Behaviour b)
            {
                b.Wake();
                b.Refresh();
            }
            return c;
        }

        // Adds a component without Awake (used while a copy is built).
        internal Component AttachQuiet(Type componentType) => Attach(componentType);

        private Component Attach(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException("AddComponent: not a component type: " + type);
            }
            Component.Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                Components.Add(c);
                return c;
            }
            finally
            {
                Component.Constructing = null;
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T t && !c.IsDead)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c) && !c.IsDead)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            GetComponents(found);
            return found.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in Components)
            {
                if (c is T t && !c.IsDead)
                {
                    results.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> all = _transform.Collect<T>(includeInactive);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => _transform.Collect<T>(false).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _transform.Collect<T>(includeInactive).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(_transform.Collect<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return default;
        }

        // A cube or sphere of one metre: MeshFilter, MeshRenderer with the default material, and a BoxCollider for a cube.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Builtin(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Only a cube gets a collider here, whereas Unity gives every primitive one, for
            // example a SphereCollider for a sphere.
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            return go;
        }
    }
}
