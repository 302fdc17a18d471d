using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    // Where the sigils evoke a drawing by hand are placed, in the spots left free in thought.
    public static class Marks
    {
        /// <summary>
        /// One hand-drawn mark per entry. A Side mark is placed in the margin by Y alone and its X
        /// is ignored; the others take X and Y as fractions of the page width and height.
        /// </summary>
        private class Mark
        {
            public int Doodle = -1;
            public bool Side;           // stands in the margin
            public float X, Y;          // otherwise: inside the leaf
            public float Size;
            public float Rot;
            public float Alpha = 0.92f;
            public bool OverText;       // over the words
            public bool Resin;          // drop of resin beside it
            public string Note;         // handwriting beside it
            public float NX, NY, NW, NRot;
            public bool NoteCentered;
            public string Cipher;       // runes below
            public float CX, CY, CRot;
        }

        // Latin key, not localized text: the markings belong to the pages, not to the language.
        private static readonly Dictionary<string, Mark[]> ByPage = new Dictionary<string, Mark[]>
        {
            {"booktext.how_to_cast", new[] {new Mark {Doodle = 3, Side = true, Y = 0.30f, Size = 128f, Rot = 9f,
                Note = "bookwindow.note_cast", NRot = -4f}}},
            {"booktext.loud_title", new[] {new Mark {Doodle = 10, Side = true, Y = 0.34f, Size = 136f, Rot = -8f,
                Note = "bookwindow.note_loud", NRot = 3f}}},
            {"booktext.pad_title", new[] {new Mark {Doodle = 9, Side = true, Y = 0.27f, Size = 112f, Rot = 4f,
                Note = "bookwindow.note_pad", NRot = -7f}}},
            {"booktext.the_circle", new[] {new Mark {Doodle = 2, Side = true, Y = 0.28f, Size = 130f, Rot = -11f,
                Note = "bookwindow.note_circle", NRot = -3f,
                Cipher = "HUGIN SEES ALL", CX = 0.10f, CY = 0.88f, CRot = -1f}}},
            {"booktext.the_altar", new[] {new Mark {Doodle = 0, Side = true, Y = 0.30f, Size = 134f, Rot = 3f,
                Cipher = "THE RAVEN REMEMBERS", CX = 0.10f, CY = 0.88f, CRot = 1.5f}}},
            {"chron.title", new[] {new Mark {Doodle = 4, Side = true, Y = 0.33f, Size = 140f, Rot = -3f,
                Note = "bookwindow.note_troll", NRot = 5f}}},
            // The Treehouse: the rune under its hand, with something to write.
            {"treewindow.knowledge", new[] {new Mark {Doodle = 5, X = 0.70f, Y = 0.73f, Size = 120f, Rot = 6f,
                Note = "bookwindow.note_knowledge", NX = 0.08f, NY = 0.80f, NW = 0.6f, NRot = -2f}}},
            {"booktext.roles_title", new[] {new Mark {Doodle = 1, X = 0.56f, Y = 0.76f, Size = 135f, Rot = -4f}}},
            {"element_0", new[] {new Mark {Doodle = 1, X = 0.60f, Y = 0.78f, Size = 120f, Rot = 12f}}},
            {"progression.mana", new[] {new Mark {Doodle = 8, X = 0.56f, Y = 0.58f, Size = 200f, Rot = 20f, Alpha = 0.5f,
                OverText = true, Note = "bookwindow.note_mana", NX = 0.08f, NY = 0.81f, NW = 0.5f, NRot = -4f}}},
            {"booktext.from_the_diary", new[] {new Mark {Doodle = 6, X = 0.46f, Y = 0.65f, Size = 200f, Rot = -7f,
                Resin = true, Note = "bookwindow.note_map", NX = 0.06f, NY = 0.77f, NW = 0.4f, NRot = -3f}}},
            {"booktext.last_words", new[] {new Mark {Doodle = 7, X = 0.08f, Y = 0.72f, Size = 110f, Alpha = 0.85f,
                Cipher = "SPEAK LOUDER", CX = 0.36f, CY = 0.88f, CRot = -2f}}},

            // Last leaf, on the same side of every book: whoever finds it writes here;
            // what they find is written where it came from.
            {"", new[] {new Mark { Doodle = 11, X = 0.34f, Y = 0.34f, Size = 160f, Rot = -8f,
                Note = "bookwindow.note_yours", NX = 0.12f, NY = 0.56f, NW = 0.76f, NRot = -3f, NoteCentered = true,
                Cipher = "WHO READS THIS IS A RUNE SINGER", CX = 0.08f, CY = 0.88f, CRot = -1f }}}
        };

        // ---- Activity, no Harmony ----

        // Evokes a drawing by hand its rect (side or top-right corner), for the flow.
        public static List<Rect> Obstacles(string key, bool left, int index,
            float pageW, float pageH, bool toSide = false)
        {
            List<Rect> r = new List<Rect>();
            // An unknown or null key gives an empty list, and so does an art pack with no doodles,
            // so no room is reserved for drawings that will not appear.
            if (key == null || !ByPage.TryGetValue(key, out Mark[] ms) || ArtPack.Doodle(0) == null) return r;
            float lim = pageH - 66f;
            // Same seed as Draw and Misses, so the jitter reserved here is the jitter drawn there;
            // page 2 seeds 69.
            System.Random rng = new System.Random(index * 31 + 7);
            foreach (Mark mk in ms)
            {
                // Three draws per mark, in Draw's order: x jitter, y jitter, rotation. The
                // discarded third keeps later marks in step; dropping it would shift every
                // following mark's jitter away from what Draw uses.
                float jx = (float)(rng.NextDouble() - 0.5) * 16f, jy = (float)(rng.NextDouble() - 0.5) * 30f;
                rng.NextDouble();
                // The skip comes after the draws for the same reason.
                if (!OnSide(mk, toSide)) continue;   // the rest were already in their place
                float s = SizeOf(mk, toSide), y = mk.Y * pageH + jy;
                // Keeps the mark's bottom edge above the footer line at pageH - 66.
                if (y + s > lim) y = lim - s;
                // Left pages sit 14 from the left edge and right pages 12 from the right edge,
                // plus up to 8 units of jitter either way.
                float x = left ? 14f + jx : pageW - s - 12f + jx;
                // Draw writes a side mark's note beneath it, so the reserved height grows by NoteH
                // (80) when there is one.
                float h = s + (string.IsNullOrEmpty(mk.Note) ? 0f : NoteH);
                // The note column is HandW (146) wide, which can be wider than the doodle, so the
                // rect takes the larger of the two.
                float w = Mathf.Max(s, HandW);
                // On a right page the widened rect is pulled in to end 6 short of the edge, where
                // Draw puts the note column.
                if (!left) x = Mathf.Min(x, pageW - w - 6f);
                r.Add(new Rect(x, y, w, h));
            }
            return r;
        }

        // The page couldn't lay itself out: what it has left no room for, it evokes by hand.
        public static bool Misses(string key, int index, float pageH, float textBottom)
        {
            // True only when some in-leaf mark would still be dropped by Draw because it starts
            // too close under the text.
            if (key == null || !ByPage.TryGetValue(key, out Mark[] ms) || ArtPack.Doodle(0) == null) return false;
            float lim = pageH - 66f;
            System.Random rng = new System.Random(index * 31 + 7);
            foreach (Mark mk in ms)
            {
                // Same seed and the same three draws as Draw; only the y jitter is used.
                rng.NextDouble();
                float jy = (float)(rng.NextDouble() - 0.5) * 30f;
                rng.NextDouble();
                if (mk.Side || mk.OverText) continue;     // they go beside or ride the words: unchanged
                float y = mk.Y * pageH + jy;
                // Uses Size and ignores toSide. This matches Draw when toSide is false, since
                // SizeOf then returns Size.
                if (y + mk.Size > lim) y = lim - mk.Size;
                // Same threshold as Draw's test, so true here means Draw leaves this doodle out.
                if (y < textBottom + 10f) return true;    // still struck the words
            }
            return false;
        }

        // Handwritten Runes: in the Norse alphabet each letter its sound can carry (C=K, X=KS, PH=F);
        // what remains is written as it was written.
        public static string Futhark(string latin)
        {
            StringBuilder sb = new StringBuilder();
            // A null argument throws here. Upper-casing first lets lower-case letters take the
            // same runes.
            string s = latin.ToUpperInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i], n = i + 1 < s.Length ? s[i + 1] : '\0';
                // The two-letter pairs are tested before single letters and consume both
                // characters. At the end of the string the lookahead is '\0', so a final T or N
                // falls through to the switch. "THING" gives three runes: TH, I, NG.
                if (c == 'T' && n == 'H') { sb.Append('ᚦ'); i++; continue; }
                if (c == 'N' && n == 'G') { sb.Append('ᛜ'); i++; continue; }
                switch (c)
                {
                    case 'A': sb.Append('ᚨ'); break;
                    case 'B': sb.Append('ᛒ'); break;
                    // K and Q share a rune with C, just as Y shares one with J and W with V.
                    case 'C': case 'K': case 'Q': sb.Append('ᚲ'); break;
                    case 'D': sb.Append('ᛞ'); break;
                    case 'E': sb.Append('ᛖ'); break;
                    case 'F': sb.Append('ᚠ'); break;
                    case 'G': sb.Append('ᚷ'); break;
                    case 'H': sb.Append('ᚺ'); break;
                    case 'I': sb.Append('ᛁ'); break;
                    case 'J': case 'Y': sb.Append('ᛃ'); break;
                    case 'L': sb.Append('ᛚ'); break;
                    case 'M': sb.Append('ᛗ'); break;
                    case 'N': sb.Append('ᚾ'); break;
                    case 'O': sb.Append('ᛟ'); break;
                    case 'P': sb.Append('ᛈ'); break;
                    case 'R': sb.Append('ᚱ'); break;
                    case 'S': sb.Append('ᛊ'); break;
                    case 'T': sb.Append('ᛏ'); break;
                    case 'U': sb.Append('ᚢ'); break;
                    case 'V': case 'W': sb.Append('ᚹ'); break;
                    // X is the only letter that yields two runes.
                    case 'X': sb.Append("ᚲᛊ"); break;
                    case 'Z': sb.Append('ᛉ'); break;
                    case ' ': sb.Append("  "); break;
                    // Anything unlisted, digits and punctuation included, is kept as it stands,
                    // upper-cased.
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Per page: runes and small drawings: ink falling without order in the fields of the leaf.
        public static void DrawWear(RectTransform root, int index, float pageW, float pageH)
        {
            // Without wear art nothing is drawn and no random values are taken.
            if (ArtPack.Wear(0) == null) return;
            // This seed differs from the marks' index * 31 + 7, so the wear does not move with the
            // doodles. It is fixed per page, so a redraw puts the wear back in the same places.
            System.Random r = new System.Random(index * 7919 + 17);
            // One to three wear marks per page.
            int n = 1 + r.Next(3);
            for (int i = 0; i < n; i++)
            {
                // r.Next(12) gives 0 to 11. With 10 folded into 0, sprite 0 comes up twice as
                // often and 10 never appears.
                int kind = r.Next(12);
                if (kind == 10) kind = 0;    // not the chronicle's anger over marked paper
                Sprite s = ArtPack.Wear(kind);
                // A missing sprite skips the rest of this iteration's draws, so the later wear
                // marks get different values than they would with the full pack.
                if (s == null) continue;
                // Sizes run from 70 to 150; here NoteH (80) only sets the range.
                float sz = 70f + (float)r.NextDouble() * NoteH;
                // Near a border, not necessarily in a corner.
                float mx = 14f + sz * 0.2f;
                // Half the marks hug the left or right edge at any height, and the other half hug
                // the top or bottom edge at any x. The inset grows with size: at 100 it is 34.
                bool horizontal = r.Next(2) == 0;
                float x = horizontal
                    ? (r.Next(2) == 0 ? mx : pageW - sz - mx)
                    : mx + (float)r.NextDouble() * (pageW - sz - 2f * mx);
                float y = horizontal
                    ? mx + (float)r.NextDouble() * (pageH - sz - 2f * mx)
                    : (r.Next(2) == 0 ? mx : pageH - sz - mx);
                // x and y are the top-left corner, while the icon is given its centre.
                Image icon = UiKit.Icon(root, s, x + sz / 2f, y + sz / 2f, sz, true);
                // Alpha falls between 0.45 and 0.75.
                icon.color = new Color(1f, 1f, 1f, 0.45f + (float)r.NextDouble() * 0.30f);
                icon.raycastTarget = false;
                icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, (float)r.NextDouble() * 360f);
            }
        }

        // A bead of liquid amber on the paper - not a drop on glass: it has dried, and hardened in it.
        static Sprite _resin;
        static void Resin(RectTransform root, float x, float y, float rot, float size)
        {
            // The sprite is built on first use and shared by every drop.
            if (_resin == null) _resin = MakeResin();
            // Height is 0.86 of width, slightly flattening the drop.
            Image im = UiKit.Box(root, x, y, size, size * 0.86f, Color.white, true);
            im.sprite = _resin;
            im.raycastTarget = false;
            im.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rot);
        }
        static Sprite MakeResin()
        {
            // Pixel coordinates are mapped to -1..1 around the centre. Texture rows count upward,
            // so a positive ny is up.
            int W = 64;
            Texture2D t = new Texture2D(W, W, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < W; y++)
                for (int x = 0; x < W; x++)
                {
                    float nx = (x - W / 2f) / (W / 2f), ny = (y - W / 2f) / (W / 2f);
                    float ang = Mathf.Atan2(ny, nx);
                    // The edge radius wobbles with angle between 0.59 and 0.97, giving an uneven
                    // outline instead of a circle.
                    float bump = 0.78f + 0.12f * Mathf.Sin(ang * 3f + 0.7f) + 0.07f * Mathf.Sin(ang * 7f + 2.1f);
                    float d = Mathf.Sqrt(nx * nx + ny * ny) / bump;
                    // Outside the wobbled edge a pixel is fully transparent.
                    if (d >= 1f) { t.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }
                    // core is 1 at the centre and 0 at the edge, lightening the amber toward the
                    // middle.
                    float core = 1f - d * d;
                    Color c = Color.Lerp(new Color(0.32f, 0.16f, 0.03f), new Color(0.78f, 0.47f, 0.12f), core * 0.85f);
                    float hx = nx + 0.32f, hy = ny - 0.34f;                       // the gleam, up and left
                    // The gleam fades out over a radius of 0.22 around (-0.32, 0.34).
                    float hl = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.22f);
                    c = Color.Lerp(c, new Color(1f, 0.93f, 0.75f), hl * 0.8f);
                    // Alpha hits its 0.9 cap once d is below about 0.83 and falls to 0 at the
                    // edge, which softens the outline.
                    c.a = Mathf.Clamp01((1f - d) * 6f) * 0.9f;
                    t.SetPixel(x, y, c);
                }
            // Uploads without mipmaps and drops the CPU copy, so GetPixel and SetPixel no longer
            // work on this texture.
            t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, W, W), new Vector2(0.5f, 0.5f), 100f);
        }

        static readonly Color NoteInk = new Color(0.47f, 0.16f, 0.07f);
        static readonly Color CipherInk = new Color(0.58f, 0.15f, 0.07f);

        public static void Draw(RectTransform root, string key, bool left, int index,
            float pageW, float pageH, float textBottom, bool toSide = false)
        {
            // A null key is looked up as "", which is the blank last leaf's entry.
            if (!ByPage.TryGetValue(key ?? "", out Mark[] ms)) return;
            float lim = pageH - 66f;        // the leaf has its own footer: the marks stop here
            // Without the book font, notes fall back to smaller italic text and ciphers are left
            // out.
            bool hand = BookFont.Ready;
            // Same seed and draw order as Obstacles and Misses; changing either here means
            // changing it there too.
            System.Random rng = new System.Random(index * 31 + 7);
            foreach (Mark m in ms)
            {
                Sprite s = ArtPack.Doodle(m.Doodle);
                float jx = (float)(rng.NextDouble() - 0.5) * 16f, jy = (float)(rng.NextDouble() - 0.5) * 30f,
                    jr = (float)(rng.NextDouble() - 0.5) * 8f;
                bool onSide = OnSide(m, toSide);
                float size = SizeOf(m, toSide);
                float px = onSide ? (left ? 14f + jx : pageW - size - 12f + jx) : m.X * pageW + jx;
                float py = m.Y * pageH + jy;
                // Same footer clamp as Obstacles.
                if (py + size > lim) py = lim - size;
                bool drawn = false;
                // An in-leaf doodle is dropped when its top lies less than 10 below the text.
                // Misses applies the same test.
                if (s != null && (onSide || m.OverText || py >= textBottom + 10f))
                {
                    Image im = UiKit.Icon(root, s, px, py, size);
                    im.color = new Color(1f, 1f, 1f, m.Alpha);
                    im.raycastTarget = false;
                    im.rectTransform.localRotation = Quaternion.Euler(0f, 0f, m.Rot + jr);
                    drawn = true;
                    if (m.Resin)
                    {
                        // Three drops at fixed spots around the doodle's box, sized 30, 24 and 27.
                        Resin(root, px + size * 0.13f, py + size * 0.16f, 20f, 30f);
                        Resin(root, px + size * 0.86f, py + size * 0.12f, -40f, 24f);
                        Resin(root, px + size * 0.80f, py + size * 0.84f, 75f, 27f);
                    }
                }
                if (!string.IsNullOrEmpty(m.Note))
                {
                    string body = hand ? Lang.T(m.Note) : "<i>" + Lang.T(m.Note) + "</i>";
                    GameObject go;
                    // The note goes under the sign only when the sign was actually drawn.
                    // Otherwise it is placed by NX and NY like an in-leaf note.
                    if (onSide && drawn)
                    {
                        // Under the sign, itself inside the margin: it cannot run into the words.
                        float hw = HandW;
                        // On a right page this matches the 6-unit inset that Obstacles reserves.
                        float hx = left ? 8f : pageW - hw - 6f;
                        go = UiKit.Text(root, body, hx, py + size + 2f, hw, 90f, hand ? 22 : 17, NoteInk,
                            UiKit.Align.Center, false);
                    }
                    else
                    {
                        // Whether there's space for the handwriting is its own business: whatever size.
                        float ny = m.NY * pageH;
                        // Holds a 50-unit note above the footer.
                        if (ny + 50f > lim) ny = lim - 50f;
                        // A note that would start less than 8 below the text is left out entirely.
                        go = ny >= textBottom + 8f
                            ? UiKit.Text(root, body, m.NX * pageW, ny, m.NW * pageW, 64f,
                                hand ? 26 : 20, NoteInk, m.NoteCentered ? UiKit.Align.Center : UiKit.Align.TopLeft,
                                false)
                            : null;
                    }
                    if (go != null)
                    {
                        BookFont.Apply(go);
                        // Adds half the doodle's rotation jitter, so note and sign lean a little
                        // together.
                        go.GetComponent<RectTransform>().localRotation =
                            Quaternion.Euler(0f, 0f, m.NRot + jr * 0.5f);
                    }
                }
                if (!string.IsNullOrEmpty(m.Cipher) && hand)
                {
                    // The cipher line stays at least 34 above the footer.
                    float fy = Mathf.Min(m.CY * pageH, lim - 34f);
                    if (fy >= textBottom + 8f)
                    {
                        // The line runs from CX to 30 short of the right edge. At pageW 600 and CX
                        // 0.10 it starts at 60 and is 510 wide.
                        GameObject go = UiKit.Text(root, Futhark(m.Cipher), m.CX * pageW, fy,
                            pageW * (1f - m.CX) - 30f, 36f, 26, CipherInk, UiKit.Align.TopLeft, false);
                        BookFont.Apply(go);
                        go.GetComponent<RectTransform>().localRotation = Quaternion.Euler(0f, 0f, m.CRot);
                    }
                }
            }
        }

        // Beside or in the gutter, a mark with a Side flag is alone in the margin. Whoever asks whether
        // it still fits sizes it looking for the words: the same criterion, the same size.
        static bool OnSide(Mark m, bool toSide) => m.Side || (toSide && !m.OverText);
        // It sails past its usual size: at 140 the bids have worked their way into the book itself;
        // above that, they stand in the wood where the gutter was.
        const float SideW = 120f;
        /// <summary>
        /// SizeOf caps in-leaf marks moved into the margin at this size.
        /// </summary>
        const float SideMax = 140f;
        const float HandW = 146f;
        const float NoteH = 80f;     // HandW, NoteH: the footprint of a mark in the margin

        /// <summary>
        /// Side marks keep their size. With toSide set, the others are capped at SideMax, so a 200
        /// doodle shrinks to 140.
        /// </summary>
        static float SizeOf(Mark m, bool toSide) =>
            m.Side ? m.Size : (toSide ? Mathf.Min(m.Size, SideMax) : m.Size);
    }
}
