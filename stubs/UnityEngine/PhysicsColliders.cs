// Stand-in for UnityEngine's colliders and bodies: Collider, BoxCollider (an oriented box), CharacterController (an upright capsule), Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A solid shape the physics queries can meet. Each kind says how far a point is from it and where a ray enters it.</summary>
    public abstract class Collider : Component
    {
        // Every collider made, scene or asset, until it is destroyed: what the queries look through.
        private static readonly List<Collider> _made = new List<Collider>();

        protected Collider()
        {
            _made.Add(this);
        }

        /// <summary>The colliders not yet destroyed (the destroyed are dropped here).</summary>
        internal static List<Collider> Registered()
        {
            _made.RemoveAll(c => c.IsDead);
            return _made;
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world box round the shape.</summary>
        public Bounds bounds => Fix();

        /// <summary>Reads the shape where it stands now, for the calls below, and gives its world box.</summary>
        internal Bounds Fix()
        {
            if (!Unmoved())
            {
                _fixed = Read();
            }
            return _fixed;
        }

        /// <summary>Reads the world shape from the transform; gives its world box.</summary>
        internal abstract Bounds Read();

        // What the last Read saw: each transform up to the root with its local place, turn and scale; stale when its own numbers change.
        private Bounds _fixed;
        private protected bool _stale = true;
        private readonly List<Transform> _chain = new List<Transform>();
        private readonly List<Vector3> _places = new List<Vector3>();
        private readonly List<Quaternion> _turns = new List<Quaternion>();
        private readonly List<Vector3> _scales = new List<Vector3>();

        // True when nothing the shape stands on has changed since the last Read, which is then kept.
        private bool Unmoved()
        {
            bool same = !_stale;
            int i = 0;
            for (Transform t = transform; same && t != null; t = t.parent, i++)
            {
                same = i < _chain.Count && ReferenceEquals(_chain[i], t) && _places[i].Equals(t.localPosition)
                    && _turns[i].Equals(t.localRotation) && _scales[i].Equals(t.localScale);
            }
            if (same && i == _chain.Count) return true;
            _stale = false;
            _chain.Clear();
            _places.Clear();
            _turns.Clear();
            _scales.Clear();
            for (Transform t = transform; t != null; t = t.parent)
            {
                _chain.Add(t);
                _places.Add(t.localPosition);
                _turns.Add(t.localRotation);
                _scales.Add(t.localScale);
            }
            return false;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>This collider alone; a ray starting inside it does not meet it.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !gameObject.activeInHierarchy)
            {
                return false;
            }
            Fix();
            if (!RayHit(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n))
            {
                return false;
            }
            hitInfo = new RaycastHit { _collider = this, point = ray.origin + ray.direction * t, normal = n, distance = t };
            return true;
        }

        // The calls below use the shape as the last Fix read it.

        /// <summary>How far a world point is from the solid shape (0 inside), and the nearest point of it.</summary>
        internal abstract float DistanceTo(Vector3 p, out Vector3 closest);

        /// <summary>The outward normal at a point on the surface.</summary>
        internal abstract Vector3 NormalAt(Vector3 surface);

        /// <summary>Whether the shape overlaps an oriented box.</summary>
        internal abstract bool Overlaps(OrientedBox box);

        /// <summary>Where a ray (unit direction) from outside first enters the shape, within max.</summary>
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            return Sweep(o, d, max, 0f, out t, out Vector3 _, out normal) && t > 0f;
        }

        /// <summary>A sphere of radius r moved along a unit direction: the first distance at which it touches the shape
        /// (0 when it touches at the start), the point touched and the normal there. The distance to a convex shape along a line
        /// is convex, so its least value is found by narrowing, and the first touch by halving.</summary>
        internal bool Sweep(Vector3 o, Vector3 d, float max, float r, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f;
            point = Vector3.zero;
            normal = -d;
            if (DistanceTo(o, out point) <= r)
            {
                return true;
            }
            float at = ShapeMath.Least(s => DistanceTo(o + d * s, out Vector3 _), 0f, max);
            if (DistanceTo(o + d * at, out Vector3 _) > r + ShapeMath.Touch)
            {
                return false;
            }
            float lo = 0f, hi = at;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (DistanceTo(o + d * mid, out Vector3 _) <= r) hi = mid;
                else lo = mid;
            }
            t = hi;
            DistanceTo(o + d * t, out point);
            normal = NormalAt(point);
            return true;
        }
    }

    /// <summary>A box: a centre and size in its own space, turned with its transform and sized by its lossy scale.</summary>
    public class BoxCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private Vector3 _size = Vector3.one;

        public Vector3 center { get => _center; set { _center = value; _stale = true; } }
        public Vector3 size { get => _size; set { _size = value; _stale = true; } }

        private OrientedBox _world;

        internal override Bounds Read()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 half = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            _world = new OrientedBox(t.TransformPoint(center), t.rotation, half);
            return _world.Bounds;
        }

        internal override float DistanceTo(Vector3 p, out Vector3 closest) => _world.DistanceTo(p, out closest);

        internal override Vector3 NormalAt(Vector3 surface) => _world.NormalAt(surface);

        internal override bool Overlaps(OrientedBox box) => _world.Overlaps(box);

        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) => _world.RayHit(o, d, max, out t, out normal);
    }

    /// <summary>The player's body: an upright capsule round the centre, its height and radius scaled with its transform.</summary>
    public class CharacterController : Collider
    {
        private Vector3 _center = Vector3.zero;
        private float _height = 2f;
        private float _radius = 0.5f;

        public Vector3 center { get => _center; set { _center = value; _stale = true; } }
        public float height { get => _height; set { _height = value; _stale = true; } }
        public float radius { get => _radius; set { _radius = value; _stale = true; } }

        // The segment at the capsule's core, and its radius, in the world.
        private Vector3 _a, _b;
        private float _r;

        internal override Bounds Read()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            _r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float half = Mathf.Max(0f, height * Mathf.Abs(s.y) * 0.5f - _r);
            Vector3 c = t.TransformPoint(center);
            _a = c - Vector3.up * half;
            _b = c + Vector3.up * half;
            Bounds box = new Bounds(c, Vector3.zero);
            box.SetMinMax(_a - Vector3.one * _r, _b + Vector3.one * _r);
            return box;
        }

        internal override float DistanceTo(Vector3 p, out Vector3 closest)
        {
            Vector3 a = _a, b = _b;
            float r = _r;
            Vector3 q = ShapeMath.OnSegment(a, b, p);
            Vector3 off = p - q;
            float d = off.magnitude;
            if (d <= r)
            {
                closest = p;
                return 0f;
            }
            closest = q + off / d * r;
            return d - r;
        }

        internal override Vector3 NormalAt(Vector3 surface)
        {
            Vector3 off = surface - ShapeMath.OnSegment(_a, _b, surface);
            return off.sqrMagnitude > 1e-12f ? off.normalized : Vector3.up;
        }

        internal override bool Overlaps(OrientedBox box) => ShapeMath.SegmentDistance(box.DistanceTo, _a, _b) <= _r;
    }

    /// <summary>A body's motion as the game sets it: its velocity, and whether physics leaves it alone.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    /// <summary>An oriented box in the world: centre, turn and half size along its own axes.</summary>
    internal struct OrientedBox
    {
        internal readonly Vector3 C;
        internal readonly Quaternion R;
        internal readonly Vector3 H;

        internal OrientedBox(Vector3 c, Quaternion r, Vector3 h)
        {
            C = c;
            R = r;
            H = h;
        }

        internal Vector3 Axis(int i) => R * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        private static float Of(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        internal Bounds Bounds
        {
            get
            {
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = Axis(i) * Of(H, i);
                    e += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                }
                return new Bounds(C, e * 2f);
            }
        }

        internal float DistanceTo(Vector3 p, out Vector3 closest)
        {
            Vector3 l = Quaternion.Inverse(R) * (p - C);
            Vector3 q = new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
            closest = C + R * q;
            return (l - q).magnitude;
        }

        internal float DistanceTo(Vector3 p) => DistanceTo(p, out Vector3 _);

        internal Vector3 NormalAt(Vector3 surface)
        {
            Vector3 l = Quaternion.Inverse(R) * (surface - C);
            int best = 0;
            float most = float.MinValue;
            for (int i = 0; i < 3; i++)
            {
                float h = Of(H, i);
                float k = h > 1e-6f ? Mathf.Abs(Of(l, i)) / h : Mathf.Abs(Of(l, i)) * 1e6f + 1f;
                if (k > most)
                {
                    most = k;
                    best = i;
                }
            }
            return Axis(best) * (Of(l, best) >= 0f ? 1f : -1f);
        }

        /// <summary>The slab test in the box's own space; a ray starting inside does not hit.</summary>
        internal bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(R);
            Vector3 lo = inv * (o - C);
            Vector3 ld = inv * d;
            float enter = float.NegativeInfinity, leave = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                float p = Of(lo, i), v = Of(ld, i), h = Of(H, i);
                if (Mathf.Abs(v) < 1e-9f)
                {
                    if (p < -h || p > h) return false;
                    continue;
                }
                float t1 = (-h - p) / v, t2 = (h - p) / v;
                if (t1 > t2)
                {
                    float s = t1;
                    t1 = t2;
                    t2 = s;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                    side = v > 0f ? -1f : 1f;
                }
                leave = Mathf.Min(leave, t2);
            }
            if (axis < 0 || enter > leave || enter < 0f || enter > max) return false;
            t = enter;
            normal = Axis(axis) * side;
            return true;
        }

        /// <summary>Separating axes: the six face axes and the nine edge crossings.</summary>
        internal bool Overlaps(OrientedBox b)
        {
            Vector3 gap = b.C - C;
            for (int i = 0; i < 3; i++)
            {
                if (Apart(Axis(i), b, gap) || Apart(b.Axis(i), b, gap)) return false;
                for (int j = 0; j < 3; j++)
                {
                    Vector3 x = Vector3.Cross(Axis(i), b.Axis(j));
                    if (x.sqrMagnitude > 1e-10f && Apart(x.normalized, b, gap)) return false;
                }
            }
            return true;
        }

        private bool Apart(Vector3 axis, OrientedBox b, Vector3 gap)
        {
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++)
            {
                ra += Of(H, i) * Mathf.Abs(Vector3.Dot(Axis(i), axis));
                rb += Of(b.H, i) * Mathf.Abs(Vector3.Dot(b.Axis(i), axis));
            }
            return Mathf.Abs(Vector3.Dot(gap, axis)) > ra + rb;
        }
    }

    internal static class ShapeMath
    {
        /// <summary>How near counts as touching when a least distance is found by narrowing.</summary>
        internal const float Touch = 1e-5f;

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        /// <summary>Where a convex function of one value is least between lo and hi (narrowing by thirds).</summary>
        internal static float Least(Func<float, float> f, float lo, float hi)
        {
            for (int i = 0; i < 80 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2;
                else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>The least distance from a segment to a convex shape given by its distance function.</summary>
        internal static float SegmentDistance(Func<Vector3, float> distance, Vector3 a, Vector3 b)
        {
            float s = Least(k => distance(a + (b - a) * k), 0f, 1f);
            return Mathf.Min(distance(a + (b - a) * s), Mathf.Min(distance(a), distance(b)));
        }
    }
}
