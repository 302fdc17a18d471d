/*
 * Draws lightning from generated line renderers and spawns the components behind strikes,
 * crackles, novas and storms. Mat and Tex build one additive material and glow texture on first
 * use and share them with every line NewLine makes. Jagged fills a point list by recursive
 * midpoint displacement, and GroundY snaps points to the ground with a short downward raycast.
 * Strike, Crackle, Nova, Storm and Blink each create an object carrying FxStrike, FxCrackle,
 * FxNova or FxStorm with its settings filled in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Lightning drawn in code: no model, no sprite, no texture asset. A line
    // renderer with a generated strip texture that is brightest on the axis
    // and fades out towards both edges.
    public static class LightningFx
    {
        /// <summary>
        /// Built once and shared by every line; stays null while no listed shader is found.
        /// </summary>
        static Material _mat;

        public static Material Mat()
        {
            if (_mat != null) return _mat;
            Shader sh = null;
            // The shaders are tried in order; if none exists, Mat returns null and NewLine keeps
            // the line's default material.
            foreach (var name in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" })
            {
                sh = Shader.Find(name);
                if (sh != null) break;
            }
            if (sh == null) return null;
            _mat = new Material(sh);
            _mat.mainTexture = Tex();
            return _mat;
        }

        static Texture2D _tex;
        // The strip's cross-section: 32 texels across the line width, 4 along it.
        static Texture2D Tex()
        {
            if (_tex != null) return _tex;
            // 4 texels along the line and 32 across it, clamped so the edges don't wrap.
            _tex = new Texture2D(4, 32, TextureFormat.RGBA32, false);
            _tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
            {
                // Maps row centres to -1..1: row 0 gives -0.96875, row 16 gives 0.03125.
                float u = (y + 0.5f) / 32f * 2f - 1f;
                // Full at the axis, falling off as (1 - |u|)^1.6 to nothing at the rim.
                float a = Mathf.Clamp01(1f - Mathf.Abs(u));
                // At u = 0.5, a = 0.5^1.6, which is about 0.33.
                a = Mathf.Pow(a, 1.6f);
                for (int x = 0; x < 4; x++) _tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            // Apply uploads the SetPixel changes; the texture is built only once.
            _tex.Apply();
            return _tex;
        }

        public static readonly Color Core = new Color(0.95f, 0.97f, 1f, 1f);
        public static readonly Color Glow = new Color(0.45f, 0.65f, 1f, 0.55f);

        public static LineRenderer NewLine(string name, Color c, float width, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            // Stretch the strip once along the whole bolt. Tiling would stack
            // many copies along the centre-line.
            lr.textureMode = LineTextureMode.Stretch;
            // Rounded ends; a flat quad cap reads as a card, not light.
            lr.numCapVertices = 2;
            lr.numCornerVertices = 1;
            lr.startWidth = width;
            // The line narrows to 70% of its width at the far end.
            lr.endWidth = width * 0.7f;
            lr.startColor = c;
            lr.endColor = c;
            var mat = Mat();
            if (mat != null) lr.material = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// The first sideways offset is the segment length times rough: a 10-metre bolt with rough
        /// 0.2 starts at 2 metres, then 1, then 0.5, and so on.
        /// </summary>
        public static void Jagged(List<Vector3> pts, Vector3 a, Vector3 b, float rough)
        {
            pts.Clear();
            pts.Add(a);
            Split(pts, a, b, (b - a).magnitude * rough, 0);
            pts.Add(b);
        }

        // Midpoint displacement: each midpoint is pushed sideways in a random
        // direction, and the offset is halved on each step so the bolt never
        // wanders off to one side.
        static void Split(List<Vector3> pts, Vector3 a, Vector3 b, float off, int depth)
        {
            float len = (b - a).magnitude;
            // Stops on pieces shorter than 0.45 or past depth 6, so at most 127 midpoints are
            // added between a and b.
            if (len < 0.45f || depth > 6) return;
            Vector3 d = (b - a) / len;
            Vector3 side = Vector3.Cross(d, Vector3.up);
            // For a near-vertical segment the cross with up is almost zero, so right is used.
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(d, Vector3.right);
            side.Normalize();
            Vector3 other = Vector3.Cross(side, d);
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 m = (a + b) * 0.5f
                      + (side * Mathf.Cos(ang) + other * Mathf.Sin(ang)) * Random.Range(0.3f, 1f) * off;
            // Recursing left before adding m and then recursing right keeps the points in order
            // from a to b.
            Split(pts, a, m, off * 0.5f, depth + 1);
            pts.Add(m);
            Split(pts, m, b, off * 0.5f, depth + 1);
        }

        public static void Strike(Vector3 a, Vector3 b, float thick = 1f, float life = 0.4f)
        {
            var go = new GameObject("GaldrLightning");
            go.transform.position = b;
            var s = go.AddComponent<FxStrike>();
            s.From = a; s.To = b; s.Thick = thick; s.Life = life;
            // The end crackle scales with thick, while the start crackle appears only for bolts
            // thinner than 1.5.
            Crackle(b, 0.7f * thick, 0.45f);
            if (thick < 1.5f) Crackle(a, 0.3f, 0.25f);
        }

        public static void Crackle(Vector3 at, float radius, float duration)
        {
            var go = new GameObject("GaldrCrackle");
            go.transform.position = at;
            var c = go.AddComponent<FxCrackle>();
            c.Radius = radius; c.Duration = duration;
        }

        public static void Nova(Vector3 center, float radius)
        {
            var go = new GameObject("GaldrNova");
            go.transform.position = center;
            var n = go.AddComponent<FxNova>();
            n.Radius = radius;

            const int rays = 10;
            for (int i = 0; i < rays; i++)
            {
                // Ten rays, each at its even share of the circle plus up to half a step of random
                // angle, reaching 70% to 100% of radius.
                float a = (i + Random.value * 0.5f) * Mathf.PI * 2f / rays;
                var to = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * Random.Range(0.7f, 1f);
                // Each end is snapped to the ground, falling back to a metre below the centre, and
                // lifted by 0.15.
                to.y = GroundY(to, center.y - 1f) + 0.15f;
                var rg = new GameObject("GaldrLightning");
                var s = rg.AddComponent<FxStrike>();
                rg.transform.position = to;
                s.From = center; s.To = to; s.Thick = 0.7f; s.Life = 0.35f; s.Branches = 1;
            }
            // The element effect scales as radius / 2.5 within 1 to 3: radius 5 gives 2, and
            // radius 10 is capped at 3.
            ElementFx.Play(Element.Lightning, center, Mathf.Clamp(radius / 2.5f, 1f, 3f));
        }

        public static void Storm(Character follow, Vector3 at, float radius, float duration)
        {
            var go = new GameObject("GaldrStorm");
            go.transform.position = at;
            var s = go.AddComponent<FxStorm>();
            // A null character leaves the storm with no Follow.
            s.Follow = follow != null ? follow.transform : null;
            s.Radius = radius; s.Duration = duration;
        }

        public static void Blink(Vector3 from, Vector3 to)
        {
            // A thick bolt between the two points with crackles at both ends; Strike adds its own
            // crackle at the destination.
            Strike(from, to, 1.4f, 0.45f);
            Crackle(from, 0.9f, 0.5f);
            Crackle(to, 0.9f, 0.5f);
            ElementFx.Play(Element.Lightning, to, 1.2f);
        }

        public static float GroundY(Vector3 p, float fallback)
        {
            RaycastHit h;
            // Casts from 3 metres above down 8 metres, so ground from 3 above to 5 below is found;
            // layer 2 (Ignore Raycast) and triggers are skipped.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out h, 8f, ~(1 << 2),
                    QueryTriggerInteraction.Ignore))
                return h.point.y;
            return fallback;
        }
    }
}
