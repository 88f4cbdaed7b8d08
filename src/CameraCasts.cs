using UnityEngine;

namespace SeeThrough
{
    /// <summary>
    /// Raycasts for the camera, ignoring objects the Fader marked as see-through.
    /// The hit buffer is static: one camera per process.
    /// </summary>
    internal static class CameraCasts
    {
        /// <summary>
        /// Holds at most 64 hits. Further hits are dropped, and the nearest solid one may be among
        /// them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit,
                                      float maxDistance, int layerMask)
        {
            Fader fader = Fader.Instance;
            // Without a Fader, or with pass-through off, the game's original cast runs.
            if (fader == null || !fader.CameraPassesThrough)
            {
                return Physics.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask);
            }

            // NonAlloc results come in no particular order, so Nearest scans all of them for the
            // smallest distance.
            int count = Physics.SphereCastNonAlloc(origin, radius, direction, Hits, maxDistance, layerMask);
            return Nearest(fader, count, out hit);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
                                   int layerMask)
        {
            Fader fader = Fader.Instance;
            if (fader == null || !fader.CameraPassesThrough)
            {
                return Physics.Raycast(origin, direction, out hit, maxDistance, layerMask);
            }

            int count = Physics.RaycastNonAlloc(origin, direction, Hits, maxDistance, layerMask);
            return Nearest(fader, count, out hit);
        }

        private static bool Nearest(Fader fader, int count, out RaycastHit hit)
        {
            hit = default;
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = Hits[i];
                // Skip what didn't hit (SphereCast returns a zero-distance, zero-point hit when it
                // starts inside a collider), anything farther than the nearest hit so far, and
                // see-through objects.
                if (h.distance <= 0f && h.point == Vector3.zero)
                {
                    continue;
                }

                // Ties keep the first hit found.
                if (h.distance >= nearest || fader.PassesThrough(h.collider))
                {
                    continue;
                }

                nearest = h.distance;
                hit = h;
                found = true;
            }

            // Returns false with a default hit when every hit was skipped, so the camera sees a
            // clear path.
            return found;
        }
    }
}
