using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeeThrough
{
    internal sealed class Fader
    {
        float _nextScan;
        int _mask;
        bool _effectsLogged;
        internal static Fader Instance;
        float _hoverDepth;

        // Close enough to the target to snap onto it.
        const float Settled = 0.004f;

        const float HiddenBelow = 0.02f;

        // Up close, a renderer that can only be hidden is hidden only once the wanted alpha drops below this.
        const float HideBelowNear = 0.5f;

        // Near the camera the fade is complete within this distance; surfaces seen from above
        // only start fading at FloorReach instead of the full hide distance.
        const float GoneWithin = 0.2f;
        const float FloorReach = 0.45f;

        // Each one found is a physics query over everything else the player is near.
        const int MaxBisected = 6;

        /// <summary>
        /// Maps a collider id to its Root. Null is stored for colliders that cannot be faded.
        /// </summary>
        readonly Dictionary<int, Root> _colliderRoots = new Dictionary<int, Root>();

        readonly Dictionary<int, Root> _roots = new Dictionary<int, Root>();

        /// <summary>
        /// Keyed by renderer instance id, with at most MaxFaded entries.
        /// </summary>
        readonly Dictionary<int, Faded> _faded = new Dictionary<int, Faded>();
        readonly List<int> _remove = new List<int>();
        /// <summary>
        /// NonAlloc queries report at most as many results as the array holds.
        /// </summary>
        readonly RaycastHit[] _hits = new RaycastHit[64];
        readonly Collider[] _overlaps = new Collider[256];
        readonly HashSet<int> _seenRoots = new HashSet<int>();
        readonly Materials _materials = new Materials();
        readonly HashSet<int> _visiblyFaded = new HashSet<int>();
        readonly Collider[] _nearOverlaps = new Collider[64];
        readonly Collider[] _probe = new Collider[32];
        readonly Dictionary<Root, float> _near = new Dictionary<Root, float>();
        readonly List<KeyValuePair<float, Collider>> _nearCandidates = new List<KeyValuePair<float, Collider>>();

        static readonly Comparison<KeyValuePair<float, Collider>> ByDistance =
            (x, y) => x.Key.CompareTo(y.Key);

        public bool CameraPassesThrough { get; private set; }

        /// <summary>
        /// A collider passes when its root's kind is one being faded.
        /// </summary>
        public bool PassesThrough(Collider c)
        {
            var r = RootOf(c);
            return r != null && (r.Kind & Plugin.FadeKinds.Value) != 0;
        }

        public bool HoverFilterActive { get; private set; }

        // True for a hit in front of the player on an object that is currently visibly faded.
        public bool HiddenFromHover(RaycastHit hit)
        {
            // Hits at or beyond the player's depth, or without a collider, are never filtered.
            if (hit.distance >= _hoverDepth || hit.collider == null) return false;
            Root r = RootOf(hit.collider);
            return r != null && r.Go != null && _visiblyFaded.Contains(r.Go.GetInstanceID());
        }

        /// <summary>
        /// One fadeable object. All its MeshRenderers, inactive ones included, share one kind.
        /// </summary>
        internal sealed class Root
        {
            public GameObject Go;
            public Kinds Kind;
            public MeshRenderer[] Renderers;

            // Parallel to Renderers: which of them use vegetation shaders.
            public bool[] Vegetation;
            public bool Interactable;
        }

        /// <summary>
        /// Fade state of a single renderer, with what it needs to put back.
        /// </summary>
        internal sealed class Faded
        {
            public Root Root;
            public Renderer Renderer;
            public FadeMode Style;
            public Material[] Original, Copies;
            public Color[] BaseColors;
            public ShadowCastingMode OriginalShadows;
            public float Alpha = 1f, Target = 1f;

            // What the ray wants, and when it last asked. Several hits in one frame fold into the
            // lowest alpha.
            public float LineTarget = 1f;
            /// <summary>
            /// Negative infinity is never within a hold time, so a fade nobody asked for counts as
            /// not wanted.
            /// </summary>
            public float LineWanted = float.NegativeInfinity;
            /// <summary>
            /// -1 is never a real alpha, so the first comparison always counts as a change.
            /// </summary>
            public float AppliedAlpha = -1f;
            public bool Hidden, ForcedOff, SetShadowsOnly, HadBlock, TouchedBlock;
            public float NearTarget = 1f;
            public float NearWanted = float.NegativeInfinity;
        }

        const int MaxFaded = 128;

        public Fader()
        {
            Instance = this;
        }

        public void Update()
        {
            // Reset every frame so both are false whenever Update returns early.
            CameraPassesThrough = false;
            HoverFilterActive = false;

            var player = Player.m_localPlayer;
            if (player == null || GameCamera.instance == null)
            {
                // Without a player or camera every fade is undone and the cached roots are
                // dropped.
                if (_faded.Count > 0 || _roots.Count > 0)
                {
                    RestoreAll();
                    ClearCaches();
                }
                return;
            }

            if (!Plugin.Enabled.Value)
            {
                // When disabled, fades are undone but the caches are kept.
                if (_faded.Count > 0) RestoreAll();
                return;
            }

            CameraPassesThrough = Plugin.CameraPassThrough.Value && Plugin.FadeKinds.Value != 0
                                  && Active(player);

            // Depth of the player's chest along the camera's view: hover hits closer than this
            // are in front of the player.
            var camT = GameCamera.instance.transform;
            // Hover hits are compared by ray distance against this depth along the view, so only
            // hits closer than the player are filtered.
            _hoverDepth = Vector3.Dot(ChestOf(player) - camT.position, camT.forward);
            // _visiblyFaded was filled by the previous frame's LateUpdate, because Update runs
            // first. The hover filter therefore works one frame behind.
            HoverFilterActive = _visiblyFaded.Count > 0;

            if (!_effectsLogged)
            {
                // Retried every frame until logging succeeds.
                _effectsLogged = Diagnostics.LogPostEffects();
            }

            // Full scans run every ScanInterval. Frames between them run only the close-range
            // pass.
            bool full = Time.time >= _nextScan;
            if (full) _nextScan = Time.time + Plugin.ScanInterval.Value;
            Scan(player, GameCamera.instance.transform.position, full);
        }

        public void LateUpdate()
        {
            _visiblyFaded.Clear();
            if (_faded.Count > 0)
            {
                Animate(Time.deltaTime);
            }
        }

        void MarkVisiblyFaded(Faded f)
        {
            // Hidden, or below 0.95 alpha, counts as visibly faded.
            if ((f.Hidden || f.Alpha < 0.95f) && f.Root != null && f.Root.Go != null)
            {
                _visiblyFaded.Add(f.Root.Go.GetInstanceID());
            }
        }

        // --- decision ----------------------------------------------------------

        // A point between the player's feet and head, roughly at the chest.
        static Vector3 ChestOf(Player player)
        {
            const float along = 0.65f;
            // 65% of the way from the feet to the head point.
            return Vector3.Lerp(player.transform.position, player.GetHeadPoint(), along);
        }

        bool Active(Player player)
        {
            if (player.IsDead() || GameCamera.InFreeFly() || Plugin.BuildCameraActive()) return false;
            if (!Plugin.WhileBuilding.Value && player.InPlaceMode()) return false;
            return true;
        }

        void Scan(Player player, Vector3 cam, bool full)
        {
            // Between full scans only the close-range pass runs; without it there is nothing to
            // do.
            if (!full && !Plugin.HideWhenInside.Value) return;

            float now = Time.time;
            if (!Active(player)) return;

            if (_mask == 0)
            {
                _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "viewblock");
            }

            var chest = ChestOf(player);
            var camToPlayer = chest - cam;
            float dist = camToPlayer.magnitude;
            // The lower bound is at least 1 cm, which keeps the division below away from zero.
            if (dist < Mathf.Max(0.01f, Plugin.MinCameraDistance.Value) ||
                dist > Plugin.MaxCameraDistance.Value) return;

            Vector3 dir = camToPlayer / dist;
            // The line stops PlayerClearance short of the chest, so what stands right at the
            // player is not faded. A line too short is not cast.
            float len = dist - Plugin.PlayerClearance.Value;
            if (len <= 0.05f) return;
            Vector3 end = cam + dir * len;
            Kinds kinds = Plugin.FadeKinds.Value;
            if (kinds == 0) return;

            // The camera ray runs only on full scans; the close-range check runs every frame when enabled.
            if (full)
            {
                ScanLine(cam, dir, len, end, kinds, now, dist, false);
            }

            // The crosshair ray, when it points noticeably away from the camera-to-player ray.
            if (full && Plugin.ClearCrosshair.Value)
            {
                Vector3 aim = GameCamera.instance.transform.forward;
                // The player's depth along the aim, so the crosshair line also ends short of the
                // player.
                float aimDist = Vector3.Dot(chest - cam, aim);
                float aimLen = aimDist - Plugin.PlayerClearance.Value;
                // Within 1 degree the crosshair line would repeat the camera line.
                if (aimLen > 0.3f && Vector3.Angle(aim, dir) > 1f)
                {
                    ScanLine(cam, aim, aimLen, cam + aim * aimLen, kinds,
                             now, aimDist, true);
                }
            }

            // What surrounds the camera itself is not found by the ray alone.
            if (Plugin.HideWhenInside.Value)
            {
                ScanNear(cam, dir, len, kinds, now, dist);
            }
        }

        void ScanLine(Vector3 cam, Vector3 dir, float len, Vector3 end, Kinds kinds,
                      float now, float dist, bool crosshair)
        {
            float r = Plugin.ViewRadius.Value;

            // Past these sizes both caches are dropped and rebuilt on demand. Faded records keep
            // their own Root references.
            if (_colliderRoots.Count > 8192 || _roots.Count > 4096) ClearCaches();
            // Cleared per line, so a root already handled by the camera line is considered again
            // by the crosshair line.
            _seenRoots.Clear();

            Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
            float flatLen = flatDir.magnitude;
            // dir is a unit vector, so a horizontal part of 0.5 or less means the view is at least
            // 60 degrees from horizontal. Plants then use the along-view test instead of the
            // ground-plane one.
            bool steep = flatLen <= 0.5f;
            Vector3 flat = steep ? Vector3.zero : flatDir / flatLen;
            // The player's distance measured on the ground plane.
            float lineDist = dist * flatLen;

            int n = Physics.SphereCastNonAlloc(cam, r, dir, _hits, len, _mask,
                                               QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var root = RootOf(_hits[i].collider);
                if (root == null || (root.Kind & kinds) == 0) continue;
                if (!_seenRoots.Add(root.Go.GetInstanceID())) continue;
                // Objects with an Interactable are not faded by the crosshair line.
                if (crosshair && root.Interactable) continue;
                if ((root.Kind & (Kinds.Trees | Kinds.Bushes)) == 0)
                {
                    Want(root, cam, end, r, now);
                }
                else
                {
                    WantPlant(root, cam, end, r, now, steep, flat, lineDist, dir, dist);
                }
            }

            // Canopies reach over the line without their colliders touching it, so plants are
            // also looked for with a wider capsule along the segment.
            float reach = Plugin.CanopyReach.Value;
            if (reach > 0f && (kinds & (Kinds.Trees | Kinds.Bushes)) != 0)
            {
                // The capsule is never thinner than the cast sphere.
                float closeTo = Mathf.Max(reach, r);
                int overlaps = Physics.OverlapCapsuleNonAlloc(
                    cam, end, closeTo, _overlaps, _mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < overlaps; i++)
                {
                    var root = RootOf(_overlaps[i]);
                    // This pass only adds plants.
                    if (root == null || (root.Kind & kinds & (Kinds.Trees | Kinds.Bushes)) == 0) continue;
                    if (!_seenRoots.Add(root.Go.GetInstanceID())) continue;
                    if (crosshair && root.Interactable) continue;
                    WantPlant(root, cam, end, r, now, steep, flat, lineDist, dir, dist);
                }
            }
        }

        void WantPlant(Root root, Vector3 cam, Vector3 end, float radius, float now,
                       bool steep, Vector3 flatDir, float charAhead, Vector3 dir, float dist)
        {
            // Looking down steeply, the ground-plane position says little, so renderers whose
            // centres lie beyond the player along the view are skipped instead.
            if (steep) { Want(root, cam, end, radius, now, dir, dist); return; }

            // A plant standing beyond the player, measured on the ground plane, is not in the way.
            if (Vector3.Dot(root.Go.transform.position - cam, flatDir) <= charAhead)
                Want(root, cam, end, radius, now);
        }

        // --- close-range fade --------------------------------------------------

        // Everything within HideDistance of the camera is measured directly, so a camera pushed
        // into geometry still clears the view.
        void ScanNear(Vector3 cam, Vector3 dir, float len, Kinds kinds, float now, float dist)
        {
            float reach = Plugin.HideDistance.Value;

            _near.Clear();
            _nearCandidates.Clear();

            int n = Physics.OverlapSphereNonAlloc(
                cam, reach, _nearOverlaps, _mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = _nearOverlaps[i];
                var root = RootOf(c);
                if (root == null || (root.Kind & kinds) == 0) continue;

                Bounds b = c.bounds;

                // Entirely beyond the player along the view: not in the way.
                if (Vector3.Dot(b.ClosestPoint(cam) - cam, dir) > dist) continue;

                // Squared distance sorts the same as distance. It is zero when the camera is
                // inside the bounds.
                _nearCandidates.Add(new KeyValuePair<float, Collider>(b.SqrDistance(cam), c));
            }

            // Nearest first, so the limited bisection budget goes to the closest non-convex
            // meshes.
            _nearCandidates.Sort(ByDistance);
            int limit = 0;
            foreach (var candidate in _nearCandidates)
            {
                Collider c = candidate.Value;
                Vector3 point;
                float gap;
                if (HasClosestPoint(c))
                {
                    point = c.ClosestPoint(cam);
                    gap = Vector3.Distance(point, cam);
                }
                else
                {
                    // A non-convex MeshCollider cannot answer ClosestPoint, so its distance is
                    // bisected with overlap queries, for a limited number of candidates.
                    if (limit++ >= MaxBisected) continue;
                    point = c.bounds.ClosestPoint(cam);
                    // A collider not reached within reach comes back as reach. That gives an alpha
                    // of 1, and the candidate is dropped below.
                    gap = SurfaceDistance(c, cam, reach);
                }
                // Surfaces mostly below the camera fade only when much closer.
                Vector3 offset = cam - point;
                // True when the surface point lies below the camera, within about 45 degrees of
                // straight down.
                bool steep = offset.y > 0.7f * offset.magnitude;
                float near = steep ? Mathf.Min(FloorReach, reach) : reach;
                // The alpha is zero at or within GoneWithin, one at near, and smooth between.
                // Example with reach 1: a gap of 0.6 gives InverseLerp 0.5 and alpha 0.5. A floor
                // seen from above has near capped at 0.45, so at a gap of 0.6 it stays fully
                // opaque.
                float wanted = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(GoneWithin, near, gap));

                if (wanted >= 0.999f) continue;

                Root r = RootOf(c);
                // Several colliders of one root fold into the lowest alpha.
                if (!_near.TryGetValue(r, out float at) || wanted < at) _near[r] = wanted;
            }

            // And the root the camera is inside: a ray toward the player that hits a back face
            // (facing away from the camera) with no earlier hit on the same collider.
            {
                bool backfaces = Physics.queriesHitBackfaces;
                // queriesHitBackfaces is a global physics setting. It is switched on only for this
                // raycast and restored in finally, so every other query keeps its usual behaviour
                // even if the cast throws.
                Physics.queriesHitBackfaces = true;
                int back;
                try
                {
                    back = Physics.RaycastNonAlloc(cam, dir, _hits, len, _mask, QueryTriggerInteraction.Collide);
                }
                finally { Physics.queriesHitBackfaces = backfaces; }

                for (int i = 0; i < back; i++)
                {
                    var h = _hits[i];

                    // A normal pointing along the ray marks a back face, which is seen from inside
                    // the collider. Front faces are skipped.
                    if (Vector3.Dot(h.normal, dir) <= 0f) continue;

                    // An earlier hit on the same collider means the ray entered it from outside,
                    // so the camera is not inside that one.
                    bool outermost = true;
                    for (int j = 0; j < back && outermost; j++)
                    {
                        if (j == i) continue;
                        if (_hits[j].collider == h.collider && _hits[j].distance < h.distance) outermost = false;
                    }
                    if (!outermost) continue;

                    Root r = RootOf(h.collider);
                    // Being inside overrides whatever alpha the distance pass measured for this
                    // root.
                    if (r != null && (r.Kind & kinds) != 0) _near[r] = 0f;
                }
            }

            foreach (var kvp in _near)
            {
                WantNear(kvp.Key, cam, reach, kvp.Value, now);
            }
        }

        // Primitive colliders and convex meshes can answer ClosestPoint directly.
        static bool HasClosestPoint(Collider c)
        {
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider) return true;
            return c is MeshCollider m && m.convex;
        }

        // How far the surface reaches toward the camera, found by bisecting the radius of an
        // overlap sphere at the camera.
        float SurfaceDistance(Collider c, Vector3 cam, float reach)
        {
            // Only the collider's own layer is queried, which keeps the probe results small.
            int layer = 1 << c.gameObject.layer;

            // The camera already touches it.
            if (Touches(c, cam, HiddenBelow, layer)) return 0f;

            // Six halvings narrow the interval to 1/64 of its width; with reach 2 that is about 3
            // cm. The upper end is returned, so the gap is never reported closer than a radius
            // known to touch.
            float lo = HiddenBelow, hi = reach;
            for (int i = 0; i < MaxBisected; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Touches(c, cam, mid, layer)) hi = mid; else lo = mid;
            }
            return hi;
        }

        bool Touches(Collider c, Vector3 cam, float radius, int layer)
        {
            int n = Physics.OverlapSphereNonAlloc(
                cam, radius, _probe, layer, QueryTriggerInteraction.Collide);
            for (int k = 0; k < n; k++)
                if (_probe[k] == c) return true;
            return false;
        }

        void WantNear(Root root, Vector3 cam, float reach, float alpha, float now)
        {
            var rs = root.Renderers;

            for (int i = 0; i < rs.Length; i++)
            {
                var r = rs[i];
                if (r == null) continue;

                // Renderers of a near root that lie farther than reach stay untouched.
                if (r.bounds.SqrDistance(cam) > reach * reach) continue;

                int id = r.GetInstanceID();

                // Already fading: this frame's close-range answer goes into the same record.
                if (!_faded.TryGetValue(id, out var existing))
                {
                    // No close-range fade is started for a renderer that is off, invisible,
                    // shadow-only or forced off. One that could only be hidden is started only
                    // below HideBelowNear.
                    if (alpha >= 0.999f || !r.enabled || !r.gameObject.activeInHierarchy || !r.isVisible
                        || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly || r.forceRenderingOff
                        || (alpha >= HideBelowNear && StyleFor(r.sharedMaterials) == FadeMode.Hide)) continue;
                    if (_faded.Count >= MaxFaded) continue;
                    existing = Begin(root, r, root.Vegetation[i], alpha);
                    if (existing == null) continue;
                    _faded[id] = existing;
                }
                // Overwritten rather than folded, because _near already holds the lowest value per
                // root.
                existing.NearTarget = alpha;
                existing.NearWanted = now;
            }
        }

        // --- individual fades --------------------------------------------------

        void Want(Root root, Vector3 a, Vector3 b, float radius, float now)
        {
            Want(root, a, b, radius, now, Vector3.zero, float.PositiveInfinity);
        }

        void Want(Root root, Vector3 a, Vector3 b, float radius, float now,
                  Vector3 aheadDir, float aheadDist)
        {
            float len = Vector3.Distance(a, b);
            var rs = root.Renderers;

            for (int i = 0; i < rs.Length; i++)
            {
                var r = rs[i];
                if (r == null) continue;

                // With aheadDir zero the product is 0 and aheadDist is infinite, so no renderer is
                // skipped.
                if (Vector3.Dot(r.bounds.center - a, aheadDir) > aheadDist) continue;

                int id = r.GetInstanceID();

                if (_faded.TryGetValue(id, out var existing))
                {
                    // Already fading: a renderer the line still hits keeps fading.
                    if (SegmentHitsBounds(a, b, r.bounds, radius, out float t0, out float t1))
                    {
                        // The lowest alpha asked for since this frame began wins.
                        var wanted = TargetAlpha(t0, t1, len);
                        // Time.time stays the same for the whole frame, so an equal LineWanted
                        // means a second hit in this frame.
                        existing.LineTarget = existing.LineWanted == now ? Mathf.Min(existing.LineTarget, wanted) : wanted;
                        existing.LineWanted = now;
                    }
                    continue;
                }

                if (!r.enabled || !r.gameObject.activeInHierarchy || !r.isVisible) continue;
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                if (r.forceRenderingOff) continue;

                if (!SegmentHitsBounds(a, b, r.bounds, radius, out float enter, out float leave)) continue;
                // At the cap nothing new is started, but existing fades still update.
                if (_faded.Count >= MaxFaded) continue;

                var alpha = TargetAlpha(enter, leave, len);
                existing = Begin(root, r, root.Vegetation[i], alpha);
                if (existing != null)
                {
                    existing.LineTarget = alpha;
                    existing.LineWanted = now;
                    _faded[id] = existing;
                }
            }
        }

        // Where the segment enters (t0) and leaves (t1) the bounds decides the alpha: the closer
        // the object is to either end, the more opaque it stays.
        static float TargetAlpha(float t0, float t1, float len)
        {
            var metres0 = t0 * len;

            // The segment stops PlayerClearance short of the chest, so that distance is added
            // back. Example: len 4, t0 0.25, t1 0.5 and clearance 0.5 give 1 m from the camera and
            // 2.5 m from the player; the smaller, 1 m, is used.
            var metres1 = (1f - t1) * len + Plugin.PlayerClearance.Value;

            var metres = Mathf.Min(metres0, metres1);

            float near = Plugin.NearDistance.Value;
            // far is kept at least 1 cm above near, so InverseLerp always has a range.
            float far = Mathf.Max(Plugin.FarDistance.Value, near + 0.01f);

            return Mathf.Lerp(Plugin.NearOpacity.Value, Plugin.Opacity.Value,
                              Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(near, far, metres)));
        }

        // Slab method, with the bounds grown by the cast sphere's radius so the segment is
        // effectively swept. Params stay inside 0..1.
        static bool SegmentHitsBounds(Vector3 a, Vector3 b, Bounds bounds, float radius,
                                      out float t0, out float t1)
        {
            // Expand takes the total size, so this grows each side by radius.
            bounds.Expand(radius * 2f);

            Vector3 min = bounds.min, max = bounds.max, d = b - a;
            t0 = 0f;
            t1 = 1f;

            for (int i = 0; i < 3; i++)
            {
                float origin = a[i];
                float dir = d[i];

                // A segment parallel to this axis hits only if it already lies inside the slab.
                if (Mathf.Abs(dir) < 1e-6f)
                {
                    if (origin < min[i] || origin > max[i]) return false;
                    continue;
                }

                float inv = 1f / dir;
                float near = (min[i] - origin) * inv;
                float far = (max[i] - origin) * inv;
                if (near > far) { float x = near; near = far; far = x; }

                if (near > t0) t0 = near;
                if (far < t1) t1 = far;
                if (t0 > t1) return false;
            }

            return true;
        }

        Root RootOf(Collider c)
        {
            if (c == null) return null;
            int colliderId = c.GetInstanceID();
            // A cached null means the collider was already found not fadeable. A cached root whose
            // object was destroyed is looked up again.
            if (_colliderRoots.TryGetValue(colliderId, out var cached) &&
                (cached == null || cached.Go != null))
            {
                return cached;
            }

            Root root = null;
            GameObject go = FindRootObject(c);
            if (go != null)
            {
                int goId = go.GetInstanceID();
                // Colliders sharing one root object share one Root.
                if (!_roots.TryGetValue(goId, out root) || root.Go == null)
                {
                    root = Classify(go);
                    _roots[goId] = root;
                }
            }

            _colliderRoots[colliderId] = root;
            return root;
        }

        // The object a collider belongs to, so that all of its renderers fade together.
        static GameObject FindRootObject(Collider c)
        {
            // Characters, dropped items and ships are never faded.
            if (c.GetComponentInParent<Character>() != null
                || c.GetComponentInParent<ItemDrop>() != null
                || c.GetComponentInParent<Ship>() != null) return null;

            var view = c.GetComponentInParent<ZNetView>();
            if (view != null)
            {
                // Location objects are not taken whole and fall through to the LOD group or the
                // parent walk.
                bool world = view.GetComponent<LocationProxy>() != null || view.GetComponent<Location>() != null;

                // Locations and objects with very many renderers are not taken as a whole.
                if (!world && view.GetComponentsInChildren<MeshRenderer>(true).Length <= 48)
                {
                    return view.gameObject;
                }
            }

            if (c.GetComponentInParent<LODGroup>() is { } lod
                && lod.GetComponentsInChildren<MeshRenderer>(true).Length <= 48)
            {
                return lod.gameObject;
            }

            Transform t = c.transform;
            // Walks up at most four levels, to the first transform whose subtree has renderers.
            for (int depth = 0; t != null && depth < 4; depth++, t = t.parent)
            {
                var count = t.GetComponentsInChildren<MeshRenderer>(true).Length;

                // Too large to be a single object.
                if (count > 48) return null;
                if (count > 0) return t.gameObject;
            }

            return null;
        }

        static Root Classify(GameObject go)
        {
            var rs = go.GetComponentsInChildren<MeshRenderer>(true);

            var vegetation = new bool[rs.Length];
            bool foliage = false, stone = false;

            for (int i = 0; i < rs.Length; i++)
            {
                var materials = rs[i].sharedMaterials;

                foreach (var m in materials)
                {
                    if (m == null || m.shader == null) continue;

                    string shader = m.shader.name;
                    if (shader.Contains("Vegetation") || shader.Contains("Grass"))
                    {
                        vegetation[i] = true;
                        foliage = true;
                    }
                    else if (shader.Contains("Rock")) stone = true;
                }
            }

            Kinds kind;
            // Components decide before shaders: a piece or tree with rock or grass shaders keeps
            // its component kind.
            if (go.GetComponent<Piece>() != null || go.GetComponent<WearNTear>() != null)
                kind = Kinds.Pieces;
            else if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null)
                kind = Kinds.Trees;
            else if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null)
                kind = Kinds.Rocks;
            else if (foliage)
                kind = Kinds.Bushes;
            else if (stone)
                kind = Kinds.Rocks;
            else
                kind = Kinds.Other;

            // Every renderer of a tree is treated as vegetation.
            if (kind == Kinds.Trees)
                for (int i = 0; i < vegetation.Length; i++) vegetation[i] = true;

            return new Root
            {
                Go = go,
                Kind = kind,
                Renderers = rs,
                Vegetation = vegetation,
                Interactable = go.GetComponentInChildren<Interactable>(true) != null,
            };
        }

        // --- animation ---------------------------------------------------------

        // The alpha at which a transparent copy is swapped in or back out; other styles switch at 1.
        static float SwapAlpha(Faded f) =>
            f.Style == FadeMode.Transparent ? Mathf.Max(f.Target, Plugin.SwapOpacity.Value) : 1f;

        // The style the configured one falls back to when these materials do not support it.
        // Decided before anything is copied.
        FadeMode StyleFor(Material[] materials)
        {
            var style = Plugin.Style.Value;
            if (style == FadeMode.Dither && !_materials.CanDither(materials)) style = FadeMode.Transparent;

            // Hiding works regardless.
            if (style == FadeMode.Transparent && !_materials.HasAlphaTemplate()) style = FadeMode.Hide;

            return style;
        }

        Faded Begin(Root root, Renderer r, bool vegetation, float target)
        {
            var materials = r.sharedMaterials;
            var style = StyleFor(materials);

            var f = new Faded
            {
                Root = root,
                Renderer = r,
                Style = style,
                Target = target,
                OriginalShadows = r.shadowCastingMode,
            };

            if (style == FadeMode.Dither)
            {
                f.Original = materials;
                f.Copies = _materials.DitherClones(materials);
                f.HadBlock = r.HasPropertyBlock();
                f.Alpha = 1f;
                r.sharedMaterials = f.Copies;
                Materials.ApplyDither(f, 1f);
            }
            else if (style == FadeMode.Hide)
            {
                // No materials are copied; the renderer is hidden from the first frame.
                SetHidden(f, true);
            }
            else
            {
                f.Original = materials;
                f.Copies = _materials.AlphaCopies(materials, vegetation, out f.BaseColors);
                // A transparent fade starts at the swap alpha, not at 1.
                f.Alpha = SwapAlpha(f);
                r.sharedMaterials = f.Copies;
                Materials.ApplyAlpha(f);
            }

            return f;
        }

        /// <summary>
        /// After FadeTime the remaining gap is e^-4.6, about 1%. With dt 0.016 and FadeTime 0.5,
        /// each frame covers about 14% of the gap.
        /// </summary>
        void Animate(float dt)
        {
            float now = Time.time;

            // Frame-rate independent exponential chase toward the target.
            float c = Plugin.FadeTime.Value <= 0.001f ? 1f : 1f - Mathf.Exp(-4.6f * dt / Plugin.FadeTime.Value);

            // Four times faster, for the close-range fade.
            float hideC = Plugin.FadeTime.Value <= 0.001f ? 1f : 1f - Mathf.Exp(-4.6f * dt / (Plugin.FadeTime.Value * 0.25f));
            // The line fade is refreshed only on full scans, so it must outlast the gap between
            // them; 2.5 intervals bridge one missed scan.
            float hold = Plugin.ScanInterval.Value * 2.5f;
            bool on = Plugin.Enabled.Value;

            _remove.Clear();

            foreach (var kvp in _faded)
            {
                var f = kvp.Value;
                if (f.Renderer == null)
                {
                    _materials.Release(f);
                    _remove.Add(kvp.Key);
                    continue;
                }

                // The line fade and the close-range fade each expire on their own clock.
                bool lineWants = on && now - f.LineWanted <= hold;
                // The close-range request lapses after 0.15 s unless a scan renews it.
                bool nearWants = on && now - f.NearWanted <= 0.15f;
                float lineTarget = lineWants ? f.LineTarget : 1f;
                float nearTarget = nearWants ? f.NearTarget : 1f;
                bool wants = lineWants || nearWants;
                // Once nothing wants the fade, Target keeps its last value and the alpha heads to
                // destination instead.
                if (wants) f.Target = Mathf.Min(lineTarget, nearTarget);

                // A hidden renderer stays hidden while the line wants it, or while the close-range
                // fade wants it below half.
                if (f.Style == FadeMode.Hide)
                {
                    // The Hide style has no alpha to animate. It ends as soon as neither request
                    // holds it hidden.
                    if (!lineWants && (!nearWants || f.NearTarget >= HideBelowNear))
                    {
                        End(f);
                        _remove.Add(kvp.Key);
                        continue;
                    }

                    MarkVisiblyFaded(f);
                    continue;
                }

                float destination = SwapAlpha(f);
                float target = wants ? f.Target : destination;

                // The close-range fade moves faster when it is the one asking for less.
                bool nearSlamming = nearWants && nearTarget < lineTarget;
                float step = nearSlamming ? hideC : c;
                f.Alpha = Mathf.Lerp(f.Alpha, target, step);
                // Snapping makes the exponential chase actually arrive.
                if (Mathf.Abs(f.Alpha - target) < Settled) f.Alpha = target;

                // A record ends only once the alpha is back within Settled of the swap point.
                if (!wants && f.Alpha >= destination - Settled)
                {
                    End(f);
                    _remove.Add(kvp.Key);
                    continue;
                }

                // At or below HiddenBelow the renderer is hidden outright instead of being drawn
                // nearly invisible.
                SetHidden(f, f.Alpha <= HiddenBelow);

                MarkVisiblyFaded(f);
                if (f.Style == FadeMode.Dither)
                {
                    // A renderer forced off draws nothing, so its dither is not updated. A
                    // shadows-only one is dithered at 1.
                    if (!f.ForcedOff) Materials.ApplyDither(f, f.SetShadowsOnly ? 1f : f.Alpha);
                    continue;
                }

                // Material updates are skipped unless the alpha moved or the property block was
                // touched.
                if (!Mathf.Approximately(f.Alpha, f.AppliedAlpha) || f.TouchedBlock)
                {
                    Materials.ApplyAlpha(f);
                }
            }

            foreach (int id in _remove) _faded.Remove(id);
        }

        // Hides either the whole renderer (with its shadow) or only its visible surface, leaving the shadow.
        static void SetHidden(Faded f, bool hide)
        {
            if (hide == f.Hidden) return;
            f.Hidden = hide;

            var r = f.Renderer;
            if (r == null) return;

            if (hide)
            {
                if (Plugin.FadeShadows.Value)
                {
                    // With FadeShadows on, the shadow disappears with the renderer; otherwise only
                    // the shadow remains.
                    r.forceRenderingOff = true;
                    f.ForcedOff = true;
                }
                else
                {
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    f.SetShadowsOnly = true;
                }
            }
            else
            {
                if (f.ForcedOff)
                {
                    r.forceRenderingOff = false;
                    f.ForcedOff = false;
                }
                if (f.SetShadowsOnly)
                {
                    // The original mode is restored only if it is still shadows-only, so a change
                    // made meanwhile elsewhere is kept.
                    if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                        r.shadowCastingMode = f.OriginalShadows;
                    f.SetShadowsOnly = false;
                }
            }
        }

        void End(Faded f)
        {
            var r = f.Renderer;
            SetHidden(f, false);

            // The Hide style never copied materials, so Original and Copies are null here.
            if (f.Style == FadeMode.Hide) return;

            // Only slots still holding our copies (or an instance of one) get their original back;
            // if any slot was changed by someone else, the copies are not released.
            bool stripped = false;

            if (r != null)
            {
                var materials = r.sharedMaterials;
                // A different slot count means the slots were replaced. Nothing is restored and
                // the copies are kept.
                stripped = materials.Length == f.Copies.Length;
                if (stripped)
                {
                    bool changed = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var m = materials[i];
                        if (m == null || f.Copies[i] == null) continue;

                        // An instanced material gets a name starting with the copy's name, so it
                        // counts as a copy too.
                        if (m == f.Copies[i] || m.name.StartsWith(f.Copies[i].name, StringComparison.Ordinal))
                        {
                            materials[i] = f.Original[i];
                            changed = true;
                        }
                        else
                        {
                            stripped = false;
                        }
                    }
                    if (changed) r.sharedMaterials = materials;
                }

                Materials.ClearBlock(f);
            }

            // Copies are released only when no renderer can still be using them.
            if (r == null || stripped) _materials.Release(f);
        }

        public void RestoreAll()
        {
            foreach (var f in _faded.Values)
            {
                if (f.Renderer == null)
                {
                    _materials.Release(f);
                    continue;
                }
                End(f);
            }

            _faded.Clear();
            _visiblyFaded.Clear();
        }

        void ClearCaches()
        {
            _colliderRoots.Clear();
            _roots.Clear();

            // Clones are still referenced while anything is faded, so they are kept then.
            if (_faded.Count == 0)
                _materials.ClearClones();
        }
    }
}
