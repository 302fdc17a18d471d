/*
 * Loads the mod's embedded images once and hands out cached textures and sprites cut from them.
 * Bytes reads a manifest resource and inflates it if it is gzipped. Decode turns those bytes into
 * a Texture2D through a reflected ImageConversion.LoadImage. Load caches each texture and Cut
 * caches each named sprite. The book spread takes its own path: LoadSpread merges a colour image
 * and a mask image into one mipmapped texture and stores it under the jpg's key, so Spread and
 * Page call it before Cut reaches Load. A resource that fails is remembered and returns null from
 * then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The mod's own painting, shipped inside the dll. The spell book crops the
    /// two pages out of the open spread, draws the doodles and wear marks from
    /// their sheets, and the wood panel is nine-sliced.
    /// </summary>
    public static class ArtPack
    {
        /// <summary>
        /// Resolved on the first Decode call and reused after that.
        /// </summary>
        static System.Reflection.MethodInfo _loadImage;

        /// <summary>
        /// Textures holds decoded images by resource name, Sprites holds cut sprites by their own
        /// key, and Failed lists resources that threw so they are not tried again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        static readonly HashSet<string> Failed = new HashSet<string>();

        /// <summary>
        /// The doodle sheet is a grid of square cells, four per row, and Doodle maps an index onto
        /// it.
        /// </summary>
        const int DoodleCell = 224, DoodleCols = 4;
        public const int Raven = 0, Fireball = 1, ElementCircle = 2, Hand = 3,
                         Troll = 4, Mushrooms = 5, Map = 6, InkBlot = 7,
                         MugRing = 8, Scribble = 9, Wolf = 10, Pointer = 11;
        const int DoodleCount = 12;

        // Rects in top-left pixel coords; Cut flips them for Sprite.Create.
        public static readonly Rect LeftPage  = new Rect(170, 80, 590, 840);
        public static readonly Rect RightPage = new Rect(782, 80, 590, 840);

        /// <summary>
        /// Size of the rect that Spread cuts, which covers the whole sheet.
        /// </summary>
        public const float SpreadW = 1536, SpreadH = 1024;

        /// <summary>
        /// Nine-slice border in pixels on each side, and pixels per unit, used by Panel.
        /// </summary>
        const float PanelBorder = 90f, PanelPpu = 200f;

        static Texture2D Load(string resource)
        {
            // Unity's bool test on a cached texture is false once that texture is destroyed, so a
            // destroyed entry is decoded again.
            if (Textures.TryGetValue(resource, out var cached) && cached)
                return cached;
            // A resource that threw once returns null with no further attempt or warning.
            if (Failed.Contains(resource)) return null;
            try
            {
                // The 2x2 size is replaced by the image's own size when it decodes, and passing
                // true makes the decoded texture non-readable.
                cached = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = resource, wrapMode = TextureWrapMode.Clamp };
                if (!Decode(cached, Bytes(resource), true))
                    throw new InvalidOperationException("can't decode");
                cached.filterMode = FilterMode.Bilinear;
                Textures[resource] = cached;
                return cached;
            }
            catch (Exception e)
            {
                Failed.Add(resource);
                Plugin.Log.LogWarning($"Art {resource}: {e.Message}");
                return null;
            }
        }

        static Sprite Cut(string resource, string key, Rect r, Vector4 border = default, float ppu = 100f)
        {
            if (Sprites.TryGetValue(key, out var cached) && cached) return cached;
            var tex = Load(resource);
            if (!tex) return null;
            // Converts from top-left to Unity's bottom-left origin: LeftPage on a 1024-high sheet
            // gives y = 1024 - 80 - 840 = 104.
            var flipped = new Rect(r.x, tex.height - r.y - r.height, r.width, r.height);
            // The pivot is the centre, and the border only matters for nine-sliced sprites such as
            // Panel.
            var s = Sprite.Create(tex, flipped, new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect, border);
            s.name = key;
            Sprites[key] = s;
            return s;
        }

        // Loaded once: its alpha is the page mask.
        public static Sprite Spread()
        {
            // Must run before Cut so that Load finds the masked texture already cached instead of
            // decoding the bare jpg.
            LoadSpread();
            return Cut("Galdr.book_spread.jpg", "book_spread", new Rect(0, 0, SpreadW, SpreadH));
        }

        static void LoadSpread()
        {
            // Either outcome is final: a stored texture or a recorded failure both skip the work.
            if (Textures.ContainsKey("Galdr.book_spread.jpg") || Failed.Contains("Galdr.book_spread.jpg")) return;
            try
            {
                // Both images are decoded readable because their pixels are read below, and an
                // exception from either, including a missing resource, lands in the catch and
                // marks the spread failed.
                var spread = Decode("Galdr.book_spread.jpg", false);
                var maskTex = Decode("Galdr.book_spread_a.png", false);
                var tex = new Texture2D(spread.width, spread.height, TextureFormat.RGBA32, true)
                { name = "Galdr.book_spread.jpg", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                var px = spread.GetPixels32();
                if (maskTex && maskTex.width == spread.width && maskTex.height == spread.height)
                {
                    var mk = maskTex.GetPixels32();
                    // An Alpha8 mask keeps its value in alpha, and any other format is read from
                    // the red channel.
                    bool asAlpha = maskTex.format == TextureFormat.Alpha8;
                    for (int i = 0; i < px.Length; i++) px[i].a = asAlpha ? mk[i].a : mk[i].r;
                }
                else
                    Plugin.Log.LogWarning("Art book_spread_a.png: mask " +
                        (maskTex == null ? "missing" : maskTex.width + "x" + maskTex.height) + " — the spread stays opaque");
                tex.SetPixels32(px);
                // Builds mipmaps, then drops the CPU copy so the texture becomes non-readable.
                tex.Apply(true, true);
                // The two source textures are only needed for their pixels and are destroyed once
                // those are copied.
                UnityEngine.Object.Destroy(spread);
                if (maskTex) UnityEngine.Object.Destroy(maskTex);
                Textures["Galdr.book_spread.jpg"] = tex;
            }
            catch (Exception e)
            {
                Failed.Add("Galdr.book_spread.jpg");
                Plugin.Log.LogWarning($"Art Galdr.book_spread.jpg: {e.Message}");
            }
        }

        internal static bool Decode(Texture2D tex, byte[] data, bool nonReadable)
        {
            if (_loadImage == null)
                _loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (_loadImage == null) throw new InvalidOperationException("ImageConversion.LoadImage not found");
            return (bool)_loadImage.Invoke(null, new object[] { tex, data, nonReadable });
        }

        static Texture2D Decode(string resource, bool nonReadable)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = resource, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            if (!Decode(tex, Bytes(resource), nonReadable))
                throw new InvalidOperationException("can't decode " + resource);
            return tex;
        }

        internal static byte[] Bytes(string resource)
        {
            // Resources are looked up in this assembly by their full manifest name.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (s == null) throw new InvalidOperationException("no resource " + resource);
                var ms = new MemoryStream();
                s.CopyTo(ms);
                var b = ms.ToArray();
                // A payload that starts with the gzip header bytes is inflated, and any other
                // content is returned as stored.
                if (b.Length >= 2 && b[0] == 0x1f && b[1] == 0x8b)
                    using (var g = new GZipStream(new MemoryStream(b), CompressionMode.Decompress))
                    {
                        // Twice the compressed length is only a starting capacity, and the stream
                        // grows as needed.
                        var o = new MemoryStream(b.Length * 2);
                        g.CopyTo(o);
                        return o.ToArray();
                    }
                return b;
            }
        }

        public static Sprite Page(bool left)
        {
            LoadSpread();
            return Cut("Galdr.book_spread.jpg", left ? "book_left" : "book_right", left ? LeftPage : RightPage);
        }

        public static Sprite Doodle(int i)
        {
            if (i < 0 || i >= DoodleCount) return null;
            // Cells run row by row: index 6 gives column 2, row 1, so the cell starts at (448,
            // 224).
            int col = i % DoodleCols, row = i / DoodleCols;
            return Cut("Galdr.book_doodles.png", "doodle_" + i, new Rect(col * DoodleCell, row * DoodleCell, DoodleCell, DoodleCell));
        }

        const int WearCell = 192, WearCols = 4;
        public const int WearCount = 12;
        public static Sprite Wear(int i)
        {
            if (i < 0 || i >= WearCount) return null;
            // Same layout with 192-pixel cells: index 5 gives column 1, row 1, starting at (192,
            // 192).
            int col = i % WearCols, row = i / WearCols;
            return Cut("Galdr.book_wear.png", "wear_" + i, new Rect(col * WearCell, row * WearCell, WearCell, WearCell));
        }

        /// The wood panel, whole sheet, nine-sliced.
        public static Sprite Panel()
        {
            // Loaded first to read the sheet's size, since the whole sheet is the sprite rect.
            var tex = Load("Galdr.panel_wood.jpg");
            if (!tex) return null;
            return Cut("Galdr.panel_wood.jpg", "panel_wood",
                new Rect(0, 0, tex.width, tex.height), new Vector4(PanelBorder, PanelBorder, PanelBorder, PanelBorder), PanelPpu);
        }
    }
}
