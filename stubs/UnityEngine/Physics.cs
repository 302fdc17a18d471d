// Stand-in for Unity's physics queries: rays and sphere sweeps against the scene's colliders and a ground plane at y = 0.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point, normal;
        public float distance;
        public Collider collider => _collider;
    }

    public struct LayerMask
    {
        // Unity's built-in layers and the game's own.
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
                "character_net", "character_noenv", "vehicle" };
            Array.Copy(n, Names, n.Length);
        }
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal float Scale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * Scale));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float along = Math.Abs(s[direction]), across = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Math.Max(0f, height * along / 2f - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), d = transform.rotation * axis * half;
            a = c - d; b = c + d;
        }
        public override Bounds bounds
        {
            get { Segment(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return bb; }
        }
    }

    // A mesh collider is taken as the box of its mesh (primitives know their size).
    public class MeshCollider : Collider
    {
        internal Vector3 _size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, Vector3.Scale(_size, transform.lossyScale));
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    // Sweeps of a sphere (radius 0 is a ray) against one collider shape.
    static class Shape
    {
        // Distance along d (normalised) at which a sphere of radius rs from o first touches the collider; -1 if never, 0 if it starts inside.
        internal static float Sweep(Collider c, Vector3 o, Vector3 d, float rs, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            switch (c)
            {
                case SphereCollider s:
                {
                    Vector3 ctr = s.transform.TransformPoint(s.center);
                    float r = s.radius * s.Scale;
                    float t = Ball(o, d, ctr, r + rs);
                    if (t > 0) { var hc = o + d * t; normal = (hc - ctr).normalized; point = ctr + normal * r; }
                    return t;
                }
                case CapsuleCollider cc:
                {
                    cc.Segment(out var a, out var b, out float r);
                    float t = Capsule(o, d, a, b, r + rs);
                    if (t > 0) { var hc = o + d * t; var q = OnSegment(a, b, hc); normal = (hc - q).normalized; point = q + normal * r; }
                    return t;
                }
                case BoxCollider bx: return Box(bx, bx.center, bx.size, o, d, rs, out point, out normal);
                case MeshCollider mc: return Box(mc, Vector3.zero, mc._size, o, d, rs, out point, out normal);
            }
            return -1f;
        }

        static float Ball(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0) return 0f;
            float b = Vector3.Dot(oc, d), h = b * b - cc;
            if (h < 0) return -1f;
            float t = -b - (float)Math.Sqrt(h);
            return t >= 0 ? t : -1f;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static float Capsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return 0f;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba;
            float best = -1f;
            if (A > 1e-9f)
            {
                float h = B * B - A * C;
                if (h >= 0)
                {
                    float t = (-B - (float)Math.Sqrt(h)) / A, y = baoa + t * bard;
                    if (t >= 0 && y > 0 && y < baba) best = t;
                }
            }
            foreach (var e in new[] { a, b })
            {
                float t = Ball(o, d, e, r);
                if (t > 0 && (best < 0 || t < best)) best = t;
            }
            return best;
        }

        // Slabs in the collider's own space, widened by the sphere's radius.
        static float Box(Collider c, Vector3 ctr, Vector3 size, Vector3 o, Vector3 d, float rs, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            var tr = c.transform;
            Vector3 s = tr.lossyScale;
            Vector3 lo = tr.InverseTransformPoint(o) - ctr, ld = tr.InverseTransformPoint(o + d) - tr.InverseTransformPoint(o);
            Vector3 ext = size * 0.5f;
            for (int i = 0; i < 3; i++) ext[i] += s[i] != 0 ? rs / Math.Abs(s[i]) : 0f;
            float tmin = 0f, tmax = float.MaxValue;
            int axis = -1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(lo[i]) > ext[i]) inside = false;
                if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > ext[i]) return -1f; continue; }
                float t1 = (-ext[i] - lo[i]) / ld[i], t2 = (ext[i] - lo[i]) / ld[i];
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return -1f;
            }
            if (inside) return 0f;
            if (axis < 0) return -1f;
            Vector3 lh = lo + ld * tmin, n = Vector3.zero;
            n[axis] = Math.Sign(ld[axis]) > 0 ? -1f : 1f;
            Vector3 half = size * 0.5f;
            for (int i = 0; i < 3; i++) lh[i] = Mathf.Clamp(lh[i], -half[i], half[i]);
            point = tr.TransformPoint(lh + ctr);
            normal = (tr.rotation * n).normalized;
            return tmin;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        // The ground plane y = 0 lies on the terrain layer and has no collider.
        public static readonly int GroundLayer = LayerMask.NameToLayer("terrain");

        static bool Takes(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c || !c.enabled || !c.gameObject.activeInHierarchy || ((mask >> c.gameObject.layer) & 1) == 0) return false;
            // UseGlobal always lets triggers through here; Unity's UseGlobal instead follows
            // Physics.queriesHitTriggers, which is true by default.
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        // Every hit of a sphere (radius 0: a ray) moving from o along dir up to max, nearest first.
        static List<RaycastHit> Cast(Vector3 o, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool startInside)
        {
            var r = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d == Vector3.zero) return r;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!Takes(c, mask, q)) continue;
                float t = Shape.Sweep(c, o, d, radius, out var p, out var n);
                if (t < 0 || t > max || (t == 0 && !startInside)) continue;
                r.Add(new RaycastHit { _collider = c, distance = t, point = t == 0 ? Vector3.zero : p, normal = t == 0 ? -d : n });
            }
            // This ground plane is not in Unity, which only hits colliders; a hit on it here has a
            // null collider, so callers reading hit.collider get null for ground hits.
            if (((mask >> GroundLayer) & 1) != 0)
            {
                float h = o.y - radius;
                if (h <= 0f) { if (startInside) r.Add(new RaycastHit { distance = 0f, normal = -d }); }
                else if (d.y < 0f && h / -d.y <= max)
                {
                    float t = h / -d.y;
                    Vector3 p = o + d * t;
                    r.Add(new RaycastHit { distance = t, point = new Vector3(p.x, 0f, p.z), normal = Vector3.up });
                }
            }
            r.Sort((a, b) => a.distance.CompareTo(b.distance));
            return r;
        }

        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        /// <summary>
        /// Hits come from Cast already sorted nearest first, so a too-short results array keeps the
        /// nearest ones; Unity's NonAlloc queries promise no order.
        /// </summary>
        static int Fill(List<RaycastHit> l, RaycastHit[] results) { int n = Math.Min(l.Count, results.Length); l.CopyTo(0, results, 0, n); return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, q, false), out hit);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q, false).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, q, false), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, q, true), results);
    }
}
