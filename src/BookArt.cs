/*
 * Paints five textures on the CPU from Perlin noise and simple geometry, then wraps each in a
 * sprite through Make: a parchment page, a gutter shadow strip, a leather back, a ribbon bookmark
 * and a small book icon. Each public method builds its sprite on the first call, stores it in a
 * static field and returns that same sprite on later calls, so the per-pixel work runs at most
 * once per field. No call depends on another having run. The icon adds 3x3 supersampling for
 * smooth edges and a second pass that spreads a soft shadow around the book.
 */
using UnityEngine;

namespace Galdr
{
    // All generated at runtime so the repo carries no image files.
    public static class BookArt
    {
        /// <summary>
        /// Cache fields, each null until its builder first runs; the null checks at the top of each
        /// builder read them.
        /// </summary>
        private static Sprite _icon, _parchment, _leather, _shade, _ribbon;

        // ---------------- noise helpers (asset prep; CPU cost is fine) ----------------
        private static float Fbm(float x, float y, int oct)
        {
            // Sums oct octaves, halving the amplitude and multiplying the frequency by 2.03 each
            // time; with oct = 4 the weights add to 0.9375, so results sit roughly in 0..0.94.
            float v = 0, amp = 0.5f, f = 1f;
            // The per-octave offsets (31.7·i, 17.3·i) move each octave to a different patch of the
            // noise field so octaves don't line up at the origin.
            for (int i = 0; i < oct; i++) { v += amp * Mathf.PerlinNoise(x * f + 31.7f * i, y * f + 17.3f * i); f *= 2.03f; amp *= 0.5f; }
            return v;
        }

        private static Sprite Make(Texture2D t, Vector4 border)
        {
            // Clamp keeps bilinear sampling at one edge from blending in texels from the opposite
            // edge.
            t.wrapMode = TextureWrapMode.Clamp;
            // Uploads without updating mipmaps and marks the texture no longer readable, which
            // frees its CPU copy; pixel reads after this call fail.
            t.Apply(false, true);
            // Pivot at the centre, 100 pixels per unit, full-rect mesh; border gives the 9-slice
            // insets (left, bottom, right, top) that stay unstretched.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        }

        // ---------------- parchment page: cream paper with foxing and roughened rim ----------------
        public static Sprite Parchment()
        {
            if (_parchment != null) return _parchment;
            const int W = 512, H = 680;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            var px = new Color32[W * H];
            var cream = new Color(0.87f, 0.79f, 0.62f);
            var foxed = new Color(0.55f, 0.40f, 0.24f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)W, v = y / (float)H;
                    float stain = Fbm(u * 3.2f, v * 4.1f, 4);
                    float fiber = Mathf.PerlinNoise(u * 140f, v * 9f) * 0.5f + Mathf.PerlinNoise(u * 9f, v * 160f) * 0.5f;
                    float grain = Mathf.PerlinNoise(u * 420f, v * 420f);
                    // rim: distance from edges in pixels, jag it with noise
                    float dx = Mathf.Min(u, 1f - u) * W, dy = Mathf.Min(v, 1f - v) * H;
                    // Distance in pixels to the nearest page edge, pushed in or out by roughly -11
                    // to +8 pixels of noise so the rim darkening follows a ragged line.
                    float edge = Mathf.Min(dx, dy) + (Fbm(u * 18f, v * 18f, 3) - 0.5f) * 22f;
                    // 1 at the (jagged) rim, falling linearly to 0 at 46 px inward; e.g. edge = 23
                    // gives 0.5, which adds 0.25 × 0.85 ≈ 0.21 to foxing below.
                    float vignette = 1f - Mathf.Clamp01(edge / 46f);
                    // Stains only count where the low-frequency noise rises above 0.42; the
                    // squared vignette keeps the brown band tight to the rim, and fibre streaks
                    // add a ±0.03 wobble.
                    float foxing = Mathf.Clamp01((stain - 0.42f) * 1.3f) * 0.35f + vignette * vignette * 0.85f + (fiber - 0.5f) * 0.06f;
                    var c = Color.Lerp(cream, foxed, Mathf.Clamp01(foxing));
                    // Fine grain scales brightness between 0.94 and 1.04.
                    c *= 0.94f + grain * 0.10f;
                    c.a = 1f; // alpha doesn't matter for a background quad
                    // Row-major index; SetPixels32 treats row 0 as the bottom of the texture, and
                    // the Color to Color32 conversion clamps each channel to 0..1.
                    px[y * W + x] = c;
                }
            t.SetPixels32(px);
            _parchment = Make(t, Vector4.zero);
            return _parchment;
        }

        // ---------------- gutter shade: left edge of each page dips into the spine ----------------
        public static Sprite GutterShade()
        {
            if (_shade != null) return _shade;
            const int W = 64, H = 4;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            for (int i = 0; i < W; i++)
            {
                // k runs from 1 at the left column to 0 at the right (i = 63).
                float k = 1f - i / (float)(W - 1);
                // Quadratic falloff: 0.75 alpha at the left edge, about 0.18 halfway (k ≈ 0.49), 0
                // at the right; the 4 rows are identical, so the strip is meant to be stretched.
                float a = k * k * 0.75f;
                for (int y = 0; y < H; y++) t.SetPixel(i, y, new Color(0.18f, 0.10f, 0.04f, a));
            }
            _shade = Make(t, Vector4.zero);
            return _shade;
        }

        // ---------------- dark-leather back: pebble texture + gold rule and corner ticks ----------------
        public static Sprite Leather()
        {
            if (_leather != null) return _leather;
            const int S = 256;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var px = new Color32[S * S];
            var dark = new Color(0.30f, 0.17f, 0.09f);
            var gold = new Color(0.78f, 0.58f, 0.27f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = x / (float)S, v = y / (float)S;
                    float n = Mathf.PerlinNoise(u * 60f, v * 60f);
                    // Folds the noise about 0.5 so values near 0 trace thin creases between
                    // brighter pebbles.
                    float pebble = Mathf.Abs(Mathf.PerlinNoise(u * 9f + 3f, v * 9f) - 0.5f) * 2f; // crease lines
                    var col = dark * (0.8f + n * 0.35f) * (0.85f + pebble * 0.2f);
                    // darken toward the rim (binding wraps there)
                    float edge = Mathf.Min(Mathf.Min(x, S - 1 - x), Mathf.Min(y, S - 1 - y));
                    // Brightness factor 0.55 on the border, rising to 1 at 20 px inward.
                    col *= 0.55f + 0.45f * Mathf.Clamp01(edge / 20f);
                    // gold rule just inside the edge, plus corner tick marks
                    float rule = Mathf.Abs(edge - 26f), rule2 = Mathf.Abs(edge - 34f);
                    // Two gold rules: a full-strength one about 1.4 px wide centred 26 px in, and
                    // a fainter one (peak 0.8) centred 34 px in.
                    float line = Mathf.Max(Mathf.Clamp01(1.4f - rule), Mathf.Clamp01(1.1f - rule2) * 0.8f);
                    float cx = Mathf.Min(x, S - 1 - x), cy = Mathf.Min(y, S - 1 - y);
                    // A small diamond of radius 7 centred 30 px from each corner; the 50 px test
                    // keeps it to the corners, not the whole band where cx or cy is near 30.
                    float corner = Mathf.Clamp01(7f - (Mathf.Abs(cx - 30f) + Mathf.Abs(cy - 30f))) * (cx < 50 && cy < 50 ? 1f : 0f);
                    float g = Mathf.Max(line, corner) * (0.75f + n * 0.4f);
                    col = Color.Lerp(col, gold, Mathf.Clamp01(g));
                    col.a = 1f;
                    px[y * S + x] = col;
                }
            t.SetPixels32(px);
            // The 72 px slice border covers both rules (26 and 34 px) and the corner diamonds, so
            // they keep their size when the sprite is stretched.
            _leather = Make(t, new Vector4(72, 72, 72, 72));
            return _leather;
        }

        // ---------------- darker vertical ribbon bookmark with a forked tail ----------------
        public static Sprite Ribbon()
        {
            if (_ribbon != null) return _ribbon;
            const int W = 24, H = 160;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Only the bottom 14 rows (y = 0 is the bottom) get a fork value: 1.2 times
                    // the horizontal distance from the centre line.
                    float fork = y < 14 ? Mathf.Abs(x + .5f - W / 2f) * 1.2f : 99f;
                    // Transparent where the fork value is below 14 - y, cutting a V notch: at y =
                    // 0 every column is cut (the widest value is 11.5 × 1.2 = 13.8), at y = 7 only
                    // the middle columns are cut.
                    float cut = (y < 14 && fork < 14 - y) ? 0f : 1f;
                    // Sine across the width: 0.75 at the sides, 1.0 in the middle, giving a
                    // rounded look.
                    float shade = 0.75f + 0.25f * Mathf.Sin((x + .5f) / W * Mathf.PI);
                    float nap = 0.9f + Mathf.PerlinNoise(x * .4f, y * .08f) * 0.15f;
                    t.SetPixel(x, y, new Color(0.55f * shade * nap, 0.09f * shade, 0.07f * shade, cut));
                }
            _ribbon = Make(t, Vector4.zero);
            return _ribbon;
        }

        // ============================================================
        //  Icon: a book seen from above, turned slightly. A closed
        //  leather cover lies over the page block that peeks out below
        //  and to the right. Local coordinates are pixels relative to
        //  the pivot, x right, y up.
        // ============================================================

        private static bool InPoly(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            // Even-odd ray casting: each edge crossed by a horizontal ray going right from p flips
            // inside; the y-straddle test runs first, so the division never gets equal y values.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (((poly[i].y > p.y) != (poly[j].y > p.y)) &&
                    (p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x))
                    inside = !inside;
            return inside;
        }
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the segment and clamps to its ends; the 1e-5 floor stops a
            // zero-length segment from dividing by zero.
            var ab = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        public static Sprite Icon()
        {
            if (_icon != null) return _icon;
            const int S = 128;
            const int N = 3;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var px = new Color[S * S];

            float yaw = -14f * Mathf.Deg2Rad;
            float ca = Mathf.Cos(yaw), sa = Mathf.Sin(yaw);
            var pivot = new Vector2(62, 66);
            // Turns a pixel position into book-local coordinates by rotating it about the pivot,
            // the inverse of drawing the book turned by the yaw angle.
            System.Func<Vector2, Vector2> Inv = q =>
            {
                var d = q - pivot; return new Vector2(d.x * ca + d.y * sa, -d.x * sa + d.y * ca);
            };

            // cover footprint (closed book), and page block footprint
            var cover = new[] {new Vector2(-34, -44), new Vector2(34, -44), new Vector2(34, 44), new Vector2(-34, 44)};
            // The page outline runs along the cover's bottom and right edges and pushes out past
            // them, so only a strip below and to the right stays visible.
            var pages = new[] {new Vector2(-30, -50), new Vector2(40, -50), new Vector2(40, 38),
                               new Vector2(34, 44), new Vector2(34, -44), new Vector2(-34, -44)};

            // strokes of the emblem on the cover
            var lines = new[]
            {
                new[] {new Vector2(-6, 26), new Vector2(-6, -26)},   // stem
                new[] {new Vector2(-6, 24), new Vector2(14, 12)},    // upper branch
                new[] {new Vector2(-6, 10), new Vector2(14, -2)},    // lower branch
            };

            var page = new Color(0.93f, 0.72f, 0.33f);

            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Color acc = Color.clear;
                    for (int sy = 0; sy < N; sy++)
                        for (int sx = 0; sx < N; sx++)
                        {
                            // Sub-sample offsets are 1/6, 1/2 and 5/6 of a pixel on each axis.
                            var p = new Vector2(x + (sx + .5f) / N, y + (sy + .5f) / N);
                            var l = Inv(p); // local book space
                            Color c = Color.clear;

                            // page block: parchment with ruling
                            if (InPoly(l, pages))
                            {
                                float ru = Mathf.Repeat(l.x + l.y * 0.2f, 3f) < 1f ? 0.82f : 1f;
                                c = new Color(0.86f, 0.78f, 0.6f) * ru; c.a = 1;
                            }
                            // closed cover: dark leather, binding band on the left, gilt border
                            if (InPoly(l, cover))
                            {
                                float u = (l.x + 34f) / 68f, v = (l.y + 44f) / 88f;
                                float grain = Mathf.PerlinNoise(u * 14f, v * 18f);
                                float shade = 0.75f + 0.35f * (v - u * 0.4f) + grain * 0.18f;
                                c = new Color(0.42f, 0.24f, 0.12f) * shade;
                                if (l.x < -26f) c *= 0.7f; // binding band darker
                                // gilt rule 6px inside
                                float inset = Mathf.Min(Mathf.Min(l.x + 34, 34 - l.x), Mathf.Min(l.y + 44, 44 - l.y));
                                if (Mathf.Abs(inset - 6f) < 0.8f) c = Color.Lerp(c, page * 0.8f, 0.7f);
                                // gilt corner triangles
                                var d = new Vector2(34 - Mathf.Abs(l.x), 44 - Mathf.Abs(l.y));
                                // Corner triangles where the summed distance to the two nearest
                                // edges is under 13; top corners use factor 1.1, bottom corners
                                // 0.98.
                                if (d.x + d.y < 13f) c = page * (0.8f + 0.3f * (l.y > 0 ? 1f : 0.6f));

                                // emblem strokes on the cover
                                float dist = 99f;
                                foreach (var s in lines) dist = Mathf.Min(dist, SegDist(l, s[0], s[1]));
                                // warm glow around the strokes
                                if (dist < 9f)
                                    c = Color.Lerp(c, new Color(1f, 0.75f, 0.35f), (1f - dist / 9f) * 0.35f);
                                // Stroke core within 2.2 units is bright gold; from 2.2 to 3.2 it
                                // blends 60% toward dark brown, outlining each stroke.
                                if (dist < 3.2f)
                                    c = Color.Lerp(page * 1.1f, new Color(0.25f, 0.13f, 0.05f), dist < 2.2f ? 0f : 0.6f);

                                c.a = 1;
                            }
                            acc += c;
                        }
                    // Averaging the nine samples gives fractional alpha on edges: a pixel with 4
                    // of 9 samples on the book gets alpha 4/9 ≈ 0.44.
                    px[y * S + x] = acc / (N * N);
                }

            // soft shadow: spread the book's outline and composite it beneath partly covered pixels
            var ground = px.Clone() as Color[];
            var shadow = new Color(0.12f, 0.07f, 0.03f);
            // Skips the outermost ring of pixels; the clamp on the next lines keeps the ±2 reads
            // inside the texture for the second ring.
            for (int y = 1; y < S - 1; y++)
                for (int x = 1; x < S - 1; x++)
                {
                    int i = y * S + x;
                    float own = px[i].a;
                    // max alpha of the book in a 5x5 neighbourhood around this pixel
                    float a = 0;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int xx = Mathf.Clamp(x + dx, 0, S - 1), yy = Mathf.Clamp(y + dy, 0, S - 1);
                            a = Mathf.Max(a, px[yy * S + xx].a);
                        }
                    // Only pixels less opaque than something near them get shadow, which leaves
                    // the solid interior untouched.
                    if (a > own)
                    {
                        float s = a * 0.95f;
                        var b = px[i];
                        // Standard "over" compositing with the existing pixel on top of a shadow
                        // of strength s; e.g. an empty pixel (alpha 0) next to full book alpha
                        // becomes shadow colour at alpha 0.95.
                        float outA = b.a + s * (1f - b.a);
                        ground[i] = outA > 0f
                            ? new Color((b.r * b.a + shadow.r * s * (1f - b.a)) / outA,
                                        (b.g * b.a + shadow.g * s * (1f - b.a)) / outA,
                                        (b.b * b.a + shadow.b * s * (1f - b.a)) / outA,
                                        outA)
                            : b;
                    }
                }

            t.SetPixels(ground);
            _icon = Make(t, Vector4.zero);
            _icon.name = "galdr_book";
            return _icon;
        }
    }
}
