/*
 * Procedurally paints and caches the sprites and loads the fonts for a book-style UI. BookArt
 * builds each texture on its first request from Perlin noise and simple geometry, turns it into a
 * sprite through Make, and hands back the same sprite after that; Icon first tries
 * GameArt.ItemIcon(0). BookFont uses reflection to create TextMeshPro font assets from TTF files,
 * which it copies out of the assembly's embedded resources into the BepInEx cache, and it chains a
 * runes font on as fallback. Load runs at most once, and Apply then gives the handwriting font to
 * text components under a GameObject, doing nothing if loading failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// The cache fields are only compared with null, so a sprite Unity has destroyed compares equal
    /// to null and gets rebuilt on the next call.
    /// </summary>
    public static class BookArt
    {
        /// <summary>
        /// Fractal noise sums oct layers of Perlin noise, each at about twice the frequency (2.03)
        /// and half the amplitude of the one before, and offsets each octave so the layers don't
        /// line up. Amplitudes total 0.5+0.25+…, so four octaves peak near 0.94; callers subtract
        /// .5 to centre it, and oct 0 returns 0.
        /// </summary>
        private static float Fbm(float x, float y, int oct)
        {
            var v = 0f; var a = 0.5f; var f = 1f;
            for (var o = 0; o < oct; o++)
            {
                v += a * Mathf.PerlinNoise(x * f + 31.7f * o, y * f + 17.3f * o);
                f *= 2.03f; a *= 0.5f;
            }
            return v;
        }

        /// <summary>
        /// Clamp stops border pixels sampling the opposite side. Apply(false, true) uploads without
        /// mipmaps and marks the texture non-readable, so pixels must all be written before this
        /// call. The pivot is the centre at 100 pixels per unit, and border sets the 9-slice
        /// insets.
        /// </summary>
        private static Sprite Make(Texture2D t, Vector4 border)
        {
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100f,
                0, SpriteMeshType.FullRect, border);
        }

        // ---------------- parchment: aged page, fibres, foxing, deckled edge ----------------
        private static Sprite _parchment;
        public static Sprite Parchment()
        {
            if (_parchment != null) { return _parchment; }
            // Portrait page of 512x680 pixels, roughly a 3:4 aspect.
            int w = 512, h = 680;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pix = new Color32[w * h];
            var linen = new Color(0.87f, 0.79f, 0.62f);
            var shade = new Color(0.55f, 0.40f, 0.24f);
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                float fx = x / (float)w, fy = y / (float)h;
                float cloud = Fbm(fx * 3.2f, fy * 4.1f, 4);
                // Fibres mix two stretched noises, one streaking horizontally and one vertically.
                float fibre = Mathf.PerlinNoise(fx * 140f, fy * 9f) * .5f
                            + Mathf.PerlinNoise(fx * 9f, fy * 160f) * .5f;
                float grain = Mathf.PerlinNoise(fx * 420f, fy * 420f);
                // irregular deckled edge: noise-perturbed distance to border
                float dx = Mathf.Min(fx, 1 - fx) * w, dy = Mathf.Min(fy, 1 - fy) * h;
                // Distance in pixels to the nearest border, jittered by roughly -11 to +10 px so
                // the edge looks torn. A pixel 23 px in with no jitter gives age 0.5 and adds
                // 0.5²·0.85 ≈ 0.21 of stain; beyond 46 px age is 0.
                float edge = Mathf.Min(dx, dy) + (Fbm(fx * 18f, fy * 18f, 3) - .5f) * 22f;
                float age = 1f - Mathf.Clamp01(edge / 46f);     // aged toward the edge
                // foxing spots (rare dark blooms) + cloudiness + edge stain
                float foxing = Mathf.Clamp01((cloud - .42f) * 1.3f) * .35f;
                float v = foxing + age * age * .85f + (fibre - .5f) * .06f;
                var col = Color.Lerp(linen, shade, Mathf.Clamp01(v));
                // Grain scales brightness between 0.94 and 1.04. Multiplying a Color also scales
                // alpha, which is why alpha is reset to 1 afterwards.
                col *= 0.94f + grain * 0.1f;
                col.a = 1f;
                // Row-major layout: index y*w+x, with row 0 the bottom row of the texture.
                pix[y * w + x] = col;
            }
            t.SetPixels32(pix);
            _parchment = Make(t, Vector4.zero);
            return _parchment;
        }

        // ---------------- gutter shade: soft dark falloff along the left edge ----------------
        private static Sprite _shade;
        public static Sprite GutterShade()
        {
            if (_shade != null) { return _shade; }
            // Only horizontal variation matters, so four rows are enough for a sprite that gets
            // stretched.
            int w = 64, h = 4;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (var x = 0; x < w; x++)
            {
                // u runs from 1 at x=0 to 0 at x=63, and alpha = u²·0.75. The left edge is 0.75
                // opaque, while x=32 gives u≈0.49 and alpha≈0.18.
                float u = 1f - x / (float)(w - 1);
                float a = u * u * 0.75f;
                for (var y = 0; y < h; y++) { t.SetPixel(x, y, new Color(0.18f, 0.10f, 0.04f, a)); }
            }
            _shade = Make(t, Vector4.zero);
            return _shade;
        }

        // ---------------- leather: darkened brass foil with gilt border + hairlines ----------------
        private static Sprite _leather;
        public static Sprite Leather()
        {
            if (_leather != null) { return _leather; }
            int n = 256;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var pix = new Color32[n * n];
            var dark = new Color(0.30f, 0.17f, 0.09f);   // darkened brass foil base
            var gilt = new Color(0.78f, 0.58f, 0.27f);   // gilt for borders
            for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                float fx = x / (float)n, fy = y / (float)n;
                float grain = Mathf.PerlinNoise(fx * 60f, fy * 60f);
                float streak = Mathf.Abs(Mathf.PerlinNoise(fx * 9f + 3f, fy * 9f) - .5f) * 2f;
                Color c = dark * (0.8f + grain * 0.35f) * (0.85f + streak * 0.2f);
                // corner wear: vignette toward edges
                float e = Mathf.Min(Mathf.Min(x, n - 1 - x), Mathf.Min(y, n - 1 - y));
                c *= 0.55f + 0.45f * Mathf.Clamp01(e / 20f);
                // gilt borders + double hairlines
                float dOut = Mathf.Abs(e - 26f), dIn = Mathf.Abs(e - 34f);
                // The outer gilt line covers about e 25–27 at full strength; the inner hairline
                // near e=34 is narrower and peaks at 0.8.
                float line = Mathf.Max(Mathf.Clamp01(1.4f - dOut), Mathf.Clamp01(1.1f - dIn) * 0.8f);
                float cd = Mathf.Min(x, n - 1 - x), cd2 = Mathf.Min(y, n - 1 - y);
                // A diamond of L1 radius 7 sits 30 px in from both edges of a corner, and the <50
                // test keeps it to the four corners.
                float corner = Mathf.Clamp01(7f - (Mathf.Abs(cd - 30f) + Mathf.Abs(cd2 - 30f))) *
                               (cd < 50f && cd2 < 50f ? 1f : 0f);
                // Grain modulates the gilt so the foil looks worn.
                float g = Mathf.Max(line, corner) * (0.75f + grain * 0.4f);
                c = Color.Lerp(c, gilt, Mathf.Clamp01(g));
                c.a = 1f;
                pix[y * n + x] = c;
            }
            t.SetPixels32(pix);
            // The 72 px 9-slice insets hold the vignette, both hairlines and the corner diamonds,
            // so they never stretch; only the plain centre scales.
            _leather = Make(t, new Vector4(72, 72, 72, 72));
            return _leather;
        }

        // ---------------- ribbon: narrow red satin marker, tapered free end ----------------
        private static Sprite _ribbon;
        public static Sprite Ribbon()
        {
            if (_ribbon != null) { return _ribbon; }
            int w = 24, h = 160;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // tail notch cut into the bottom end
                float notch = y < 14 ? Mathf.Abs(x + .5f - w / 2f) * 2f / 2f * 1.2f : 99f;
                float alpha = (y < 14 && notch < 14 - y) ? 0f : 1f;
                float along = (x + .5f) / w;
                // shade runs from 0.75 at both sides to 1 in the centre column.
                float shade = 0.75f + 0.25f * Mathf.Sin(along * Mathf.PI);       // cylinder shading
                // The noise is stretched along y so the weave runs lengthwise; it scales only the
                // red channel.
                float weave = 0.9f + Mathf.PerlinNoise(x * .4f, y * .08f) * 0.15f;
                t.SetPixel(x, y, new Color(0.55f * shade * weave, 0.09f * shade, 0.07f * shade, alpha));
            }
            _ribbon = Make(t, Vector4.zero);
            return _ribbon;
        }

        // ---------------- icon: a closed gilt-edged book with a rune on its cover ----------------
        private static Sprite _icon;
        /// <summary>
        /// Even–odd ray casting toggles inside for each polygon edge that a ray from p toward +x
        /// crosses. The straddle test guarantees the two y values differ, so the division never
        /// divides by zero.
        /// </summary>
        private static bool InPoly(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Projects p onto segment ab, clamps the parameter to [0,1] so ends are measured to the
        /// endpoints, and floors the length at 1e-5 so a zero-length segment still works.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }
        public static Sprite Icon()
        {
            if (_icon != null) { return _icon; }
            // Prefer the game's own item icon so the tab matches the vanilla UI.
            var gameIcon = GameArt.ItemIcon(0);
            // When the game supplies a sprite it is cached and none of the drawing below runs.
            if (gameIcon != null) { return _icon = gameIcon; }
            int n = 128; // supersampled 3x3 then downsampled
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // closed book, tilted: cover + page block, gilt corner marks
            float ang = -14f * Mathf.Deg2Rad;
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            var C0 = new Vector2(n * .5f - 2f, n * .5f + 2f);
            // inverse-rotated domain: shapes defined axis-aligned around C0
            Func<Vector2, Vector2> L = q => { var d = q - C0; return new Vector2(d.x * ca + d.y * sa, -d.x * sa + d.y * ca); };
            // A 68x88 rectangle centred on C0; the page-block outline sticks out 6 px to the right
            // and below it.
            var spine = new Vector2[] { new Vector2(-34, -44), new Vector2(34, -44), new Vector2(34, 44), new Vector2(-34, 44) };
            // page block: overlaps the spine a touch so the two shapes meet with no bg seam
            var outline = new Vector2[]
            {
                new Vector2(-30, -50), new Vector2(40, -50), new Vector2(40, 38), new Vector2(34, 44), new Vector2(34, -44), new Vector2(-34, -44),
            };
            // rune on the cover: a stem with two limbs
            var runes = new Vector2[][]
            {
                new[] { new Vector2(-6, 26), new Vector2(-6, -26) },                       // stem
                new[] { new Vector2(-6, 24), new Vector2(14, 12) },                        // upper limb
                new[] { new Vector2(-6, 10), new Vector2(14, -2) },                        // lower limb
            };
            Color dark = new Color(0.36f, 0.20f, 0.10f), gold = new Color(0.62f, 0.45f, 0.24f);
            var pix = new Color[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    Color acc = Color.clear;
                    for (var sy = 0; sy < 3; sy++)
                        for (var sx = 0; sx < 3; sx++)
                        {
                            // Subsamples sit at 1/6, 1/2 and 5/6 of each pixel in both axes.
                            var q = new Vector2(x + (sx + 0.5f) / 3f, y + (sy + 0.5f) / 3f);
                            var p = L(q);
                            Color c = Color.clear;
                            if (InPoly(p, outline))
                            {
                                // parchment page block: warm vellum, left shaded side, soft ruled wear
                                float along = Fbm(p.x * 0.35f, p.y * 0.05f, 2);
                                // A sine stripe pattern modulated by noise imitates stacked page
                                // edges. top brightens from 0.85 at p.y=-50 to 1 at p.y=44.
                                float side = 0.78f + 0.22f * (Mathf.Sin((p.x + p.y * 0.2f) * 2.1f) * .5f + .5f) * (0.7f + 0.6f * along);
                                float top = 0.85f + 0.15f * (p.y + 50f) / 94f;
                                c = new Color(0.84f, 0.75f, 0.56f) * side * top;
                                c.a = 1f;
                            }
                            // Tested after the page block, so wherever both shapes contain p the
                            // cover colour wins and lies on top.
                            if (InPoly(p, spine))
                            {
                                // leatherbound spine: tooled panel bands + foil bevels
                                float u = (p.x + 34f) / 68f, v = (p.y + 44f) / 88f;
                                float grain = Fbm(u * 6f, v * 8f, 4);
                                float ed = Fbm(u * 22f, v * 26f, 2);
                                float shade = 0.62f + 0.45f * ((v * 0.8f) - (u * 0.35f)) + (grain - .5f) * .55f + (ed - .5f) * .18f;
                                c = dark * shade;
                                float dist = Mathf.Min(Mathf.Min(p.x + 34f, 34f - p.x), Mathf.Min(p.y + 44f, 44f - p.y));
                                // Inside 1.5 px of the edge the cover darkens to 0.72. From 1.5 to
                                // 4 px it brightens, from 1.03 up toward 1.18.
                                if (dist < 4f) { c *= (dist > 1.5f ? (1.18f - 0.06f * (4f - dist)) : .72f); }   // foil highlight
                                if (p.x < -25f)
                                {
                                    c *= 0.72f + 0.04f * Mathf.Sin(p.y * .9f);    // raised panel
                                    // Repeat(p.y, 22) within 1.3 of 11 puts the dark bands near
                                    // p.y = ±11 and ±33 on the 9 px strip left of x=-25.
                                    if (Mathf.Abs(Mathf.Repeat(p.y, 22f) - 11f) < 1.3f) { c *= 0.6f; }      // tooled band
                                }
                                if (Mathf.Abs(dist - 7f) < 0.7f) { c *= 0.55f; } else if (Mathf.Abs(dist - 8.2f) < 0.6f) { c *= 1.15f; } // gilt fillet pair
                                // gapX and gapY are the distances to the nearest vertical and
                                // horizontal cover edge. Their sum under 14 marks a triangular
                                // corner piece, with t2 running 0 at the corner tip to 1 at its
                                // inner edge.
                                float gapX = 34f - Mathf.Abs(p.x), gapY = 44f - Mathf.Abs(p.y);
                                if (gapX + gapY < 14f)
                                {
                                    // gilt corner pieces
                                    float t2 = (gapX + gapY) / 14f;
                                    c = gold * (0.75f + 0.5f * (1f - t2)) * (p.y > 0 ? 1.10f : 0.8f);
                                    if (gapX + gapY > 12.6f) { c *= 0.5f; }
                                    // The rivet is a 1.6 px disc centred 4 px in from both edges.
                                    if (Mathf.Sqrt((gapX - 4f) * (gapX - 4f) + (gapY - 4f) * (gapY - 4f)) < 1.6f)
                                        c = new Color(0.95f, 0.85f, 0.6f);        // corner rivet
                                }
                                // rune strokes: warm glow around them, ember core with a dark rim
                                float rd = 99f; foreach (var seg in runes) rd = Mathf.Min(rd, SegDist(p, seg[0], seg[1]));
                                // A glow fades in within 7 px of any stroke, adding at most 25%
                                // orange. Inside 3.4 px the colour is replaced: an ember core
                                // below 2 px and a dark rim from 2 to 3.4.
                                if (rd < 7f) { float g = 1f - rd / 7f; c = Color.Lerp(c, new Color(0.9f, 0.55f, 0.2f), g * g * 0.25f); }
                                if (rd < 3.4f)
                                    c = rd < 2f ? new Color(1f, .72f, .3f) * (0.85f + 0.25f * (1f - rd / 2f))   // ember core
                                                : dark * 0.35f;
                                c.a = 1f;
                            }
                            // Empty subsamples add clear, so alpha ends up as the covered fraction
                            // of the nine samples, which antialiases the outline.
                            acc += c;
                        }
                    acc /= 9f;
                    pix[y * n + x] = acc;
                }
            // soft dark halo around the art, composited behind it
            {
                // The dilation reads this untouched copy so halo pixels written earlier don't
                // spread the halo further.
                var src = (Color[])pix.Clone();
                var glow = new Color(0.12f, 0.07f, 0.03f);
                for (int y = 1; y < n - 1; y++)
                for (int x = 1; x < n - 1; x++)
                {
                    int i = y * n + x;
                    // near is the highest alpha in the 5x5 neighbourhood. Only pixels more
                    // transparent than a neighbour get halo, so fully opaque pixels are never
                    // touched.
                    float here = src[i].a; float near = 0f;
                    for (int oy = -2; oy <= 2; oy++)
                    for (int ox = -2; ox <= 2; ox++)
                        near = Mathf.Max(near, src[Mathf.Clamp(y + oy, 0, n - 1) * n + Mathf.Clamp(x + ox, 0, n - 1)].a);
                    if (near > here)
                    {
                        float g = near * 0.95f;
                        var over = src[i];
                        // alpha-over(src over halo); halo rgb is constant, so the result stays unpremultiplied
                        float ao = over.a + g * (1f - over.a);
                        pix[i] = ao > 0f ? new Color((over.r * over.a + glow.r * g * (1f - over.a)) / ao,
                                                     (over.g * over.a + glow.g * g * (1f - over.a)) / ao,
                                                     (over.b * over.a + glow.b * g * (1f - over.a)) / ao, ao) : over;
                    }
                }
            }
            tex.SetPixels(pix);
            _icon = Make(tex, Vector4.zero);
            _icon.name = "galdr_book";
            return _icon;
        }
    }

    public static class BookFont
    {
        /// <summary>
        /// Held as object because the TextMeshPro type is reached only through reflection.
        /// </summary>
        private static object _hand;
        /// <summary>
        /// Set before the attempt, so a failure is remembered too: Ready stays false and loading is
        /// never retried.
        /// </summary>
        private static bool _tried;
        public static bool Ready => Load() != null;

        // TMP font loading is reflective: TMP_FontAsset.CreateFontAsset(path, ...) builds a
        // dynamic distance-field font asset from a TTF file on disk.
        private static object Load()
        {
            if (_tried) { return _hand; }
            _tried = true;
            try
            {
                // Assembly-qualified lookups return null when the assembly isn't loaded, and that
                // case is turned into the warning path below.
                var tmpAsset = Type.GetType("TMPro.TMP_FontAsset, Unity.TextMeshPro");
                var glyphMode = Type.GetType("UnityEngine.TextCore.LowLevel.GlyphRenderMode, UnityEngine.TextCoreFontEngineModule");
                if (tmpAsset == null || glyphMode == null) { throw new InvalidOperationException("TextMeshPro not found"); }
                // Resolves the overload taking a file path, four ints around a GlyphRenderMode,
                // and two atlas sizes. Missing methods throw and end up in the catch.
                var create = tmpAsset.GetMethod("CreateFontAsset",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string), typeof(int), typeof(int), typeof(int), glyphMode, typeof(int), typeof(int) }, null);
                if (create == null) { throw new InvalidOperationException("CreateFontAsset(path) not found"); }
                // Enum.Parse throws if SDFAA is absent, which is handled by the same catch.
                var sdfaa = Enum.Parse(glyphMode, "SDFAA");
                string dir = Path.Combine(BepInEx.Paths.CachePath, "Galdr");
                Directory.CreateDirectory(dir);
                // The hand font gets a 1024² atlas and the runes a 512²; both use size 56 and
                // padding 6. A null runes result is tolerated, but a null hand font throws below.
                var asset = create.Invoke(null, new object[] { Extract("Galdr.font_hand.ttf", dir, "GaldrHand.ttf"), 0, 56, 6, sdfaa, 1024, 1024 });
                var runes = create.Invoke(null, new object[] { Extract("Galdr.font_runes.ttf", dir, "GaldrRunes.ttf"), 0, 56, 6, sdfaa, 512, 512 });
                foreach (var f in new[] { asset, runes })
                {
                    // Multi-atlas lets a dynamic font add atlas pages when one fills; the property
                    // is skipped if it is missing or read-only.
                    var mp = f != null ? tmpAsset.GetProperty("isMultiAtlasTexturesEnabled") : null;
                    if (mp != null && mp.CanWrite) { mp.SetValue(f, true, null); }
                }
                if (asset == null) { throw new InvalidOperationException("font asset is null"); }
                if (runes != null)
                {
                    // TMP font fallback: the hand font covers Latin; runes and symbols
                    // come from the runes font registered as its fallback.
                    var tableProp = tmpAsset.GetProperty("fallbackFontAssetTable");
                    // If the asset has no fallback list yet, one is created from the property's
                    // own type. Without the property at all, the runes font is simply not
                    // attached.
                    var table = tableProp != null ? tableProp.GetValue(asset, null) as System.Collections.IList : null;
                    if (table == null && tableProp != null)
                    {
                        table = (System.Collections.IList)Activator.CreateInstance(tableProp.PropertyType);
                        tableProp.SetValue(asset, table, null);
                    }
                    if (table != null) { table.Add(runes); }
                }
                var nameProp = tmpAsset.GetProperty("name");
                if (nameProp != null) { nameProp.SetValue(asset, "GaldrHand", null); }
                _hand = asset;
                Plugin.Log.LogInfo("Galdrabok font: handwriting ready" + (runes != null ? " (+ runes)" : ""));
            }
            catch (Exception e) { _hand = null; Plugin.Log.LogWarning("Galdrabok font: " + (e.InnerException ?? e).Message + " — the game font is used"); }
            return _hand;
        }

        // TTF bytes -> a readable file in the BepInEx cache (CreateFontAsset(path) needs one).
        private static string Extract(string resource, string dir, string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { throw new InvalidOperationException("no resource " + resource); }
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                var bytes = ms.ToArray();
                string path = Path.Combine(dir, name);
                // The file is rewritten only when it is missing or its length differs from the
                // resource, so later runs reuse the cached copy.
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length) { File.WriteAllBytes(path, bytes); }
                return path;
            }
        }

        public static void Apply(GameObject go)
        {
            var hand = Load();
            if (go == null || hand == null) { return; }
            // The true argument includes inactive children, so hidden panels also get the font.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (!UiKit.IsTextComponent(c)) { continue; }
                try
                {
                    var p = c.GetType().GetProperty("font");
                    // The type check assigns the font only where the font property's type accepts
                    // the TMP asset. Exceptions per component are swallowed so one failure doesn't
                    // stop the rest.
                    if (p != null && p.CanWrite && p.PropertyType.IsInstanceOfType(hand)) { p.SetValue(c, hand, null); }
                }
                catch (Exception) { }
            }
        }
    }
}
