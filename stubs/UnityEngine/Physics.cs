// Stand-in for UnityEngine's Physics queries (Raycast(All), SphereCast(All), Linecast, gravity), Ray, RaycastHit, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    // The project's layer table (Unity's built-in layers plus the game layers the code names).
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] used = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "World", "EntityPrecise" };
            Array.Copy(used, Names, used.Length);
        }

        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        private const float Inf = float.PositiveInfinity;
        private const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// Hits come back sorted by distance here, while Unity gives no ordering guarantee for
        /// RaycastAll or SphereCastAll results.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        // SphereCast skips colliders the sphere already overlaps at its start; SphereCastAll reports them at distance 0.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // Every enabled collider in the scene on an active object, plus the ground plane, filtered by mask and triggers.
        internal static List<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            // The ground plane is a collider of this stub only, with no counterpart in Unity. It
            // is made on the first query, and it is counted whenever the mask includes its layer,
            // even if FindObjectsOfType does not return it.
            Collider ground = GroundPlane.Ensure();
            bool sawGround = false;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == ground) sawGround = true;
                // UseGlobal acts as Collide here, because this stub has no
                // Physics.queriesHitTriggers setting. In Unity, UseGlobal follows that setting,
                // which by default lets queries hit triggers.
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    list.Add(c);
            }
            if (!sawGround && (layerMask & (1 << ground.gameObject.layer)) != 0) list.Add(ground);
            return list;
        }

        private static bool First(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (RaycastHit h in Sweep(origin, radius, direction, maxDistance, mask, q, false))
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool reportOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            radius = Math.Max(radius, 0f);
            foreach (Collider c in Colliders(mask, q))
            {
                Vector3 o = c.ToLocal(origin), d = c.DirToLocal(dir);
                if (c.Distance(o) < radius)
                {
                    // Start overlap: reported only by the *All sweeps, with a zero point and the reversed direction as normal.
                    if (reportOverlaps) hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                if (!c.SweepLocal(o, d, radius, out float t) || t > maxDistance) continue;
                Vector3 centre = o + d * Math.Max(t, 0f);
                Vector3 n = c.Normal(centre);
                hits.Add(new RaycastHit
                {
                    collider = c,
                    distance = Math.Max(t, 0f),
                    normal = c.DirToWorld(n),
                    point = c.ToWorld(radius > 0f ? c.Closest(centre) : centre),
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
