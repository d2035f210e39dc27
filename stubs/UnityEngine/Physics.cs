// Stand-in for UnityEngine.Physics: the scene queries (rays, sphere casts, capsule and box overlaps) over the live colliders, and the layer collision matrix.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int AllLayers = -1;

        // Layer pairs set apart, one bit for each layer a layer ignores.
        private static readonly int[] _ignore = new int[32];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                _ignore[layer1] |= 1 << layer2;
                _ignore[layer2] |= 1 << layer1;
            }
            else
            {
                _ignore[layer1] &= ~(1 << layer2);
                _ignore[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (_ignore[layer1] & (1 << layer2)) != 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>A sphere swept along the direction: every collider it touches. One it overlaps at the start has distance 0 and point zero, as in Unity.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds reach = new Bounds(point0, Vector3.zero);
            reach.SetMinMax(Vector3.Min(point0, point1) - Vector3.one * radius, Vector3.Max(point0, point1) + Vector3.one * radius);
            int n = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (Near(c.Fix(), reach) && ShapeMath.SegmentDistance(p => c.DistanceTo(p, out Vector3 _), point0, point1) <= radius)
                {
                    results[n++] = c;
                }
            }
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new OrientedBox(center, orientation,
                new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)));
            Bounds reach = box.Bounds;
            var found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (Near(c.Fix(), reach) && c.Overlaps(box))
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        // Every collider met along a ray (radius 0) or by a swept sphere, in no particular order.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            Vector3 d = direction.normalized;
            // An infinite maxDistance is cut to 100000 units here, so this stub misses colliders
            // farther along the ray, while Unity casts without limit.
            float len = float.IsInfinity(maxDistance) ? 1e5f : maxDistance;
            Bounds reach = new Bounds(origin, Vector3.zero);
            reach.SetMinMax(Vector3.Min(origin, origin + d * len) - Vector3.one * radius, Vector3.Max(origin, origin + d * len) + Vector3.one * radius);
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (!Near(c.Fix(), reach)) continue;
                if (radius <= 0f)
                {
                    if (c.RayHit(origin, d, len, out float t, out Vector3 n))
                    {
                        hits.Add(new RaycastHit { _collider = c, point = origin + d * t, normal = n, distance = t });
                    }
                }
                else if (c.Sweep(origin, d, len, radius, out float t, out Vector3 p, out Vector3 n))
                {
                    hits.Add(t > 0f
                        ? new RaycastHit { _collider = c, point = p, normal = n, distance = t }
                        : new RaycastHit { _collider = c, point = Vector3.zero, normal = -d, distance = 0f });
                }
            }
            return hits;
        }

        // The colliders a query may meet: enabled, on an active object in a scene, on a layer in the mask, and triggers only when asked.
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Collider.Registered())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Only Ignore leaves triggers out, so UseGlobal always counts as Collide in this
                // stub, which has no Physics.queriesHitTriggers; in Unity, UseGlobal follows that
                // setting, which is true by default.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.gameObject.isAsset || !c.gameObject.activeInHierarchy) continue;
                yield return c;
            }
        }

        private static bool Near(Bounds a, Bounds b)
        {
            Vector3 alo = a.min, ahi = a.max, blo = b.min, bhi = b.max;
            const float slack = 1e-4f;
            return alo.x <= bhi.x + slack && ahi.x >= blo.x - slack && alo.y <= bhi.y + slack && ahi.y >= blo.y - slack
                && alo.z <= bhi.z + slack && ahi.z >= blo.z - slack;
        }
    }
}
