// Stand-in for UnityEngine's Collider, SphereCollider, BoxCollider, CapsuleCollider (the shapes the physics queries test) and Rigidbody (velocity, mass), plus the y = 0 ground plane.
using System;

namespace UnityEngine
{
    // Each shape works in the collider's frame: the transform's world position and rotation, with the
    // lossy scale applied to the shape's sizes (as Unity scales primitive colliders).
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = ToLocal(position);
            return Distance(p) <= 0f ? position : ToWorld(Closest(p));
        }

        internal virtual Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);
        internal virtual Vector3 ToWorld(Vector3 p) => transform.rotation * p + transform.position;
        internal virtual Vector3 DirToLocal(Vector3 d) => Quaternion.Inverse(transform.rotation) * d;
        internal virtual Vector3 DirToWorld(Vector3 d) => transform.rotation * d;
        internal Vector3 Scale => transform.lossyScale;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        // Signed distance from the solid (negative inside), closest point of the solid, outward normal near the surface.
        internal abstract float Distance(Vector3 p);
        internal abstract Vector3 Closest(Vector3 p);
        internal abstract Vector3 Normal(Vector3 p);
        // First t >= 0 where a sphere of radius r moving from o along unit d touches the solid (o starts outside).
        internal abstract bool SweepLocal(Vector3 o, Vector3 d, float r, out float t);
        // The same in world space (for the game stand-in's hurtbox sweeps).
        internal bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance)
            => SweepLocal(ToLocal(origin), DirToLocal(direction.normalized), radius, out distance);

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float rad, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - rad * rad, disc = b * b - cc;
            t = 0f;
            if ((cc > 0f && b > 0f) || disc < 0f) return false;
            t = Math.Max(-b - (float)Math.Sqrt(disc), 0f);
            return true;
        }

        internal static Vector3 SegmentClosest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            float s = len < 1e-12f ? 0f : Math.Min(Math.Max(Vector3.Dot(p - a, ab) / len, 0f), 1f);
            return a + ab * s;
        }

        // Ray against a capsule (segment a-b, radius): first entry of the cylinder body or either end sphere.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float rad, out float t)
        {
            bool hit = false;
            t = float.PositiveInfinity;
            if (RaySphere(o, d, a, rad, out float ta)) { hit = true; t = ta; }
            if (RaySphere(o, d, b, rad, out float tb) && tb < t) { hit = true; t = tb; }
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (baba > 1e-12f && A > 1e-9f)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard;
                float C = baba * Vector3.Dot(oa, oa) - baoa * baoa - rad * rad * baba;
                float h = B * B - A * C;
                if (h >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba && tc < t) { hit = true; t = tc; }
                }
            }
            return hit;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 C => Mul(center, Scale);
        private float R { get { Vector3 s = Abs(Scale); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        internal override float Distance(Vector3 p) => (p - C).magnitude - R;
        internal override Vector3 Closest(Vector3 p) => Distance(p) <= 0f ? p : C + (p - C).normalized * R;
        internal override Vector3 Normal(Vector3 p) => (p - C).normalized;
        internal override bool SweepLocal(Vector3 o, Vector3 d, float r, out float t) => RaySphere(o, d, C, R + r, out t);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Shape(out Vector3 a, out Vector3 b, out float rad)
        {
            Vector3 s = Abs(Scale), axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            rad = radius * across;
            float half = Math.Max(height * along * 0.5f - rad, 0f);
            Vector3 c = Mul(center, Scale);
            a = c - axis * half;
            b = c + axis * half;
        }

        internal override float Distance(Vector3 p) { Shape(out var a, out var b, out float r); return (p - SegmentClosest(p, a, b)).magnitude - r; }
        internal override Vector3 Closest(Vector3 p)
        {
            Shape(out var a, out var b, out float r);
            Vector3 s = SegmentClosest(p, a, b);
            return (p - s).magnitude <= r ? p : s + (p - s).normalized * r;
        }
        internal override Vector3 Normal(Vector3 p) { Shape(out var a, out var b, out _); return (p - SegmentClosest(p, a, b)).normalized; }
        internal override bool SweepLocal(Vector3 o, Vector3 d, float r, out float t) { Shape(out var a, out var b, out float rad); return RayCapsule(o, d, a, b, rad + r, out t); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 C => Mul(center, Scale);
        private Vector3 H => Mul(size, Abs(Scale)) * 0.5f;
        private static Vector3 Clamp(Vector3 q, Vector3 h)
            => new Vector3(Math.Min(Math.Max(q.x, -h.x), h.x), Math.Min(Math.Max(q.y, -h.y), h.y), Math.Min(Math.Max(q.z, -h.z), h.z));

        internal override float Distance(Vector3 p)
        {
            Vector3 q = Abs(p - C) - H;
            Vector3 outside = Vector3.Max(q, Vector3.zero);
            return outside.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
        internal override Vector3 Closest(Vector3 p) => C + Clamp(p - C, H);
        internal override Vector3 Normal(Vector3 p)
        {
            Vector3 q = p - C, h = H, e = q - Clamp(q, h);
            if (e.sqrMagnitude > 1e-10f) return e.normalized;
            float dx = Math.Abs(q.x) - h.x, dy = Math.Abs(q.y) - h.y, dz = Math.Abs(q.z) - h.z;
            if (dx >= dy && dx >= dz) return new Vector3(Math.Sign(q.x) >= 0 ? 1f : -1f, 0f, 0f);
            if (dy >= dz) return new Vector3(0f, Math.Sign(q.y) >= 0 ? 1f : -1f, 0f);
            return new Vector3(0f, 0f, Math.Sign(q.z) >= 0 ? 1f : -1f);
        }

        // The swept sphere hits the box grown by r with rounded edges: slab test on the grown box, and
        // where that entry lies beyond an edge, the edges as capsules of radius r.
        internal override bool SweepLocal(Vector3 o, Vector3 d, float r, out float t)
        {
            Vector3 h = H, q = o - C;
            t = 0f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] qa = { q.x, q.y, q.z }, da = { d.x, d.y, d.z }, ha = { h.x + r, h.y + r, h.z + r };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-9f) { if (Math.Abs(qa[i]) > ha[i]) return false; continue; }
                float t1 = (-ha[i] - qa[i]) / da[i], t2 = (ha[i] - qa[i]) / da[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            if (tmax < Math.Max(tmin, 0f)) return false;
            t = Math.Max(tmin, 0f);
            Vector3 p = q + d * t;
            if (r <= 0f || (p - Clamp(p, h)).magnitude <= r * 1.0001f) return true;
            bool hit = false;
            float best = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
                for (int s1 = -1; s1 <= 1; s1 += 2)
                    for (int s2 = -1; s2 <= 1; s2 += 2)
                    {
                        Vector3 a, b;
                        if (axis == 0) { a = new Vector3(-h.x, s1 * h.y, s2 * h.z); b = new Vector3(h.x, s1 * h.y, s2 * h.z); }
                        else if (axis == 1) { a = new Vector3(s1 * h.x, -h.y, s2 * h.z); b = new Vector3(s1 * h.x, h.y, s2 * h.z); }
                        else { a = new Vector3(s1 * h.x, s2 * h.y, -h.z); b = new Vector3(s1 * h.x, s2 * h.y, h.z); }
                        if (RayCapsule(q, d, a, b, r, out float te) && te < best) { best = te; hit = true; }
                    }
            t = best;
            return hit;
        }
    }

    // The level's floor: the half-space y <= 0 on layer "World", on a "Ground" object made on first use.
    internal sealed class GroundPlane : Collider
    {
        private static GroundPlane instance;

        /// <summary>
        /// The floor is made lazily by the first physics query and kept across scene loads. Unity
        /// has no built-in collider like it, so every scene here has a solid half-space below y =
        /// 0.
        /// </summary>
        internal static GroundPlane Ensure()
        {
            if (instance == null)
            {
                var go = new GameObject("Ground");
                go.layer = LayerMask.NameToLayer("World");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<GroundPlane>();
            }
            return instance;
        }

        internal override Vector3 ToLocal(Vector3 p) => p;
        internal override Vector3 ToWorld(Vector3 p) => p;
        internal override Vector3 DirToLocal(Vector3 d) => d;
        internal override Vector3 DirToWorld(Vector3 d) => d;
        internal override float Distance(Vector3 p) => p.y;
        internal override Vector3 Closest(Vector3 p) => p.y > 0f ? new Vector3(p.x, 0f, p.z) : p;
        internal override Vector3 Normal(Vector3 p) => Vector3.up;
        internal override bool SweepLocal(Vector3 o, Vector3 d, float r, out float t)
        {
            t = d.y < 0f ? Math.Max((o.y - r) / -d.y, 0f) : 0f;
            return d.y < 0f;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity and mass are only stored. Nothing here moves a body by its velocity or by
        /// gravity, unlike Unity, whose physics step does both.
        /// </summary>
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
    }
}
