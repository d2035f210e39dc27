// Stand-in for UnityEngine.Object: names, destroyed-equals-null, Destroy, Instantiate (a deep tree copy) and the finds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        // Every live Object that is neither a GameObject nor a Component (materials, textures, fonts, clips...).
        internal static readonly List<Object> Loose = new List<Object>();

        private readonly int _id;
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            // Ids here count up from 1 for every object, whereas Unity gives objects made at run
            // time negative ids.
            _id = ++_nextId;
            if (!(this is GameObject) && !(this is Component))
            {
                Loose.Add(this);
            }
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value)
        {
            _name = value ?? "";
        }

        public int GetInstanceID() => _id;

        // True once destroyed (a component also when its GameObject is).
        internal virtual bool IsDead => destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDead;
            bool bNull = ReferenceEquals(b, null) || b.IsDead;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.IsDead;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead;

        public override int GetHashCode() => _id;

        public override string ToString() => IsDead ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        // Takes effect at the end of the frame in which t seconds have passed.
        public static void Destroy(Object obj, float t)
        {
            if (!ReferenceEquals(obj, null) && !obj.IsDead)
            {
                EngineHost.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !obj.IsDead)
            {
                EngineHost.DestroyNow(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        // The live scene objects of that type on active GameObjects (enabled or not); never assets.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Gather(typeof(T), false, false))
            {
                found.Add((T)o);
            }
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => Gather(type, false, false).ToArray();

        // All live non-asset objects of that type, active or not.
        internal static List<T> Live<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Gather(typeof(T), true, false))
            {
                found.Add((T)o);
            }
            return found;
        }

        internal static List<Object> Gather(Type type, bool includeInactive, bool includeAssets)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All)
            {
                if (go.IsDead || (!includeAssets && go.isAsset) || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.Components)
                {
                    if (!c.IsDead && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }
            foreach (Object o in Loose)
            {
                if (!o.IsDead && type.IsInstanceOfType(o))
                {
                    found.Add(o);
                }
            }
            return found;
        }

        // Instantiate: a GameObject or a Component copies the whole tree below the GameObject (Awake runs on the copies once it is built).
        private static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.IsDead)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be copied here, while Unity's Instantiate also
            // copies other objects such as materials or meshes.
            if (source == null)
            {
                throw new ArgumentException("Instantiate: this stand-in copies GameObjects and Components, not a " + original.GetType().Name + ".");
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            Transform src = source.transform;
            Transform dst = root.transform;
            Vector3 worldPos = src.position;
            Quaternion worldRot = src.rotation;
            if (parent != null)
            {
                dst.SetParent(parent, false);
            }
            else
            {
                root.MoveToScene(SceneManager.GetActiveScene());
            }
            if (position.HasValue)
            {
                dst.position = position.Value;
                dst.rotation = rotation.Value;
            }
            else if (worldSpace || parent == null)
            {
                dst.position = worldPos;
                dst.rotation = worldRot;
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    Vector3 ws = src.lossyScale;
                    dst.localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
            }
            root.WakeTree();
            return map[original];
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.SetActiveQuiet(source.activeSelf);
            map[source] = copy;
            Transform st = source.transform;
            Transform ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.IsDead)
                {
                    continue;
                }
                map[c] = copy.AttachQuiet(c.GetType());
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CopyTree(st.GetChild(i).gameObject, map);
                child.transform.SetParent(ct, false);
            }
            return copy;
        }

        // Every instance field of the object's own classes (the engine's bookkeeping excepted), objects inside the tree remapped.
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(MonoBehaviour))
                {
                    continue;
                }
                // Every instance field is copied here, private and non-serialized ones included,
                // while Unity's Instantiate copies only serialized fields and leaves the rest at
                // the values a new instance starts with.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Of the engine's own fields only enabled is copied; events are not.
                    if (t == typeof(Behaviour) && f.Name != "_enabled" || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            if (depth > 8)
            {
                return value;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }
                return list;
            }
            // Dictionaries and hash sets are copied here, while Unity's serializer does not
            // serialize them, so in Unity a copy does not get their contents.
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // Its own copy, so that the two objects do not share one collection.
                var dict = value as IDictionary;
                if (dict != null)
                {
                    var copy = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry e in dict)
                    {
                        copy[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                    }
                    return copy;
                }
                object set = Activator.CreateInstance(type);
                MethodInfo add = type.GetMethod("Add");
                foreach (object item in (IEnumerable)value)
                {
                    add.Invoke(set, new[] { CopyValue(item, map, depth + 1) });
                }
                return set;
            }
            if (type.IsSerializable && !type.IsValueType && type.Namespace != "System" && type.GetConstructor(Type.EmptyTypes) != null)
            {
                // A serialized plain class: a copy of its own, as Unity's serializer makes.
                object copy = Activator.CreateInstance(type);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1));
                    }
                }
                return copy;
            }
            return value;
        }
    }
}
