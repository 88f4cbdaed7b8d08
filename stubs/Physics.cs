// Stand-in for Unity's physics module: every collider is its world bounds, and the queries do the
// real geometry on those boxes. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        internal abstract Bounds LocalBounds { get; }

        public Bounds bounds => new Bounds(transform.position + LocalBounds.center, LocalBounds.size);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    /// <summary>Upright, along the Y axis.</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        internal override Bounds LocalBounds =>
            new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh == null ? default : sharedMesh.bounds;
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask) =>
            Nearest(Cast(origin, 0f, direction, maxDistance, layerMask), out hitInfo);

        /// <summary>
        /// Unity's SphereCast skips colliders the sphere already overlaps at its start. Here such a
        /// collider gives a hit at distance 0, which Nearest returns first.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance, int layerMask) =>
            Nearest(Cast(origin, radius, direction, maxDistance, layerMask), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, 0f, direction, maxDistance, layerMask).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
                                          int layerMask) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
                                          int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(origin, direction, results, maxDistance, layerMask);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
                                             float maxDistance, int layerMask) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
                                             float maxDistance, int layerMask,
                                             QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
                                                QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Colliders(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Colliders(layerMask).Where(c => SegmentSqrDistance(c.bounds, point0, point1) <= radius * radius),
                 results);

        // No collider in this stand-in is a trigger, so the trigger setting changes nothing.
        private static IEnumerable<Collider> Colliders(int layerMask) =>
            GameObject.All.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g._components.OfType<Collider>()).Where(c => c.enabled);

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (T item in found.Take(results.Length))
            {
                results[n++] = item;
            }
            return n;
        }

        private static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        // The distance from the box to the segment is convex along it, so a ternary search finds
        // its smallest value.
        private static float SegmentSqrDistance(Bounds b, Vector3 a, Vector3 c)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (b.SqrDistance(Vector3.Lerp(a, c, m1)) <= b.SqrDistance(Vector3.Lerp(a, c, m2))) hi = m2; else lo = m1;
            }
            return b.SqrDistance(Vector3.Lerp(a, c, (lo + hi) * 0.5f));
        }

        /// <summary>
        /// One hit per collider along the ray; a sphere cast is the ray against the bounds grown by
        /// the radius. A sphere that starts inside reports distance 0 at point zero; a ray that
        /// starts inside hits only with queriesHitBackfaces, at the exit face, its normal along the ray.
        /// </summary>
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                                    int layerMask)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask).ToList())
            {
                Bounds b = c.bounds;
                // Growing the box by the radius on every side leaves square corners. A sphere
                // passing diagonally close to a corner therefore hits here, where Unity's rounded
                // shape would let it pass.
                b.Expand(radius * 2f);
                float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
                int enter = 0, exit = 0;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(dir[i]) < 1e-6f)
                    {
                        miss = origin[i] < b.min[i] || origin[i] > b.max[i];
                        continue;
                    }
                    float near = (b.min[i] - origin[i]) / dir[i], far = (b.max[i] - origin[i]) / dir[i];
                    if (near > far) (near, far) = (far, near);
                    if (near > t0) (t0, enter) = (near, i);
                    if (far < t1) (t1, exit) = (far, i);
                    miss = t0 > t1;
                }
                if (miss || t1 < 0f)
                {
                    continue;
                }

                if (t0 >= 0f)
                {
                    if (t0 <= maxDistance)
                    {
                        Vector3 normal = Axis(enter, -Math.Sign(dir[enter]));
                        yield return new RaycastHit
                        {
                            point = origin + dir * t0 - normal * radius, normal = normal, distance = t0, collider = c,
                        };
                    }
                }
                else if (radius > 0f)
                {
                    yield return new RaycastHit { normal = -dir, collider = c };
                }
                else if (queriesHitBackfaces && t1 <= maxDistance)
                {
                    // In Unity, queriesHitBackfaces affects mesh colliders only. Here it lets a
                    // ray that starts inside any collider hit that collider's exit face.
                    Vector3 normal = Axis(exit, Math.Sign(dir[exit]));
                    yield return new RaycastHit { point = origin + dir * t1, normal = normal, distance = t1, collider = c };
                }
            }
        }

        private static Vector3 Axis(int axis, float sign) =>
            new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
    }
}
