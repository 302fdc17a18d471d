using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// <para>
    /// Lets the text flow around obstacle rectangles. One grid and one size
    /// run down the whole page; the size only steps down when the text does
    /// not fit the height.
    /// </para>
    /// <para>
    /// Line starts are read from the TMP text info and &lt;margin&gt; tags are
    /// put into the text at those points. The passes repeat until the margins
    /// settle, and the fit is then measured against the real line ends.
    /// </para>
    /// </summary>
    public static class BookWrap
    {
        private const float Gap = 10f;
        private const int Passes = 6;

        public static bool Fit(GameObject go, string source,
            List<Rect> obstacles, float x, float y, float w, float h,
            float size, float minSize)
        {
            var t = go != null ? go.GetComponent<TMP_Text>() : null;
            if (t == null) return false;
            // Autosizing is off so the stepped fontSize is the one that gets laid out.
            t.enableAutoSizing = false;

            // Sizes drop one point at a time. The 0.01 allowance keeps an exact minSize, and
            // fractional sizes stop above it: 18.5 down to 14.5 when minSize is 14.
            for (float s = size; s >= minSize - 0.01f; s -= 1f)
            {
                t.fontSize = s;
                string built = Wrap(t, source, obstacles, x, y, w);
                t.text = built;
                t.ForceMeshUpdate(true, true);
                if (t.textInfo.lineCount == 0) return true;
                // The last line's descender, negated, is how deep the text reaches, and it must
                // stay within h.
                if (-t.textInfo.lineInfo[t.textInfo.lineCount - 1].descender <= h)
                    return true;
            }
            // The text stays as it was wrapped at the smallest size tried.
            return false;
        }

        private static string Wrap(TMP_Text t, string source,
            List<Rect> obstacles, float x, float y, float w)
        {
            var target = new SortedDictionary<int, Vector2>();   // — source index → (left, right) margin
            var inserted = new List<KeyValuePair<int, int>>();    // tag inserted by the pass before us (index, length)

            string text = source;
            for (int pass = 0; pass < Passes; pass++)
            {
                t.text = text;
                t.ForceMeshUpdate(true, true);
                var info = t.textInfo;

                var found = new SortedDictionary<int, Vector2>();
                bool any = false;
                for (int i = 0; i < info.lineCount; i++)
                {
                    var line = info.lineInfo[i];
                    if (line.characterCount == 0) continue;
                    // Line metrics become page coordinates counting down from y, the same space
                    // the obstacles use.
                    float top = y - line.ascender, bot = y - line.descender;

                    float ml = 0f, mr = 0f;
                    foreach (var r in obstacles)
                    {
                        // A line that only touches an obstacle's edge is not indented.
                        if (bot <= r.yMin || top >= r.yMax) continue;
                        // With x 66 and an obstacle xMax of 200, the left margin is 200 + 10 - 66
                        // = 144.
                        if (r.center.x < x + w * 0.5f) ml = Mathf.Max(ml, r.xMax + Gap - x);
                        else mr = Mathf.Max(mr, x + w - (r.xMin - Gap));
                    }

                    // This index points into this pass's tagged text.
                    int idx = info.characterInfo[line.firstCharacterIndex].index;

                    // The tags already sitting in the text were inserted by the
                    // previous pass. Map back to the original index.
                    int mapped = idx;
                    foreach (var kv in inserted)
                        if (kv.Key + kv.Value <= idx) mapped -= kv.Value;

                    var m = new Vector2(Mathf.Max(0f, ml), Mathf.Max(0f, mr));
                    if (m.x > 0.5f || m.y > 0.5f) any = true;
                    found[Mathf.Clamp(mapped, 0, source.Length)] = m;
                }

                // When no line meets an obstacle and no margins were set before, the untagged
                // source is returned.
                if (!any && target.Count == 0) return source;

                bool stable = Same(found, target);
                target = found;
                text = Build(source, found, inserted);
                // The text is rebuilt from the new margins before leaving. If six passes never
                // settle, the last build is used.
                if (stable) break;
            }
            return text;
        }

        private static string Tag(Vector2 m)
            => "<margin-left=" + Mathf.RoundToInt(m.x) + "><margin-right=" + Mathf.RoundToInt(m.y) + ">";

        private static string Build(string source, SortedDictionary<int, Vector2> margins,
            List<KeyValuePair<int, int>> inserted)
        {
            inserted.Clear();
            var sb = new StringBuilder(source.Length + margins.Count * 40);
            int cut = 0;
            var cur = Vector2.zero;

            foreach (var kv in margins)
            {
                int at = Mathf.Clamp(kv.Key, 0, source.Length);
                if (at < cut) continue;   // Two starts of one line in the same spot.
                sb.Append(source, cut, at - cut);
                cut = at;
                // A tag is written only when a margin changes by half a unit or more.
                if (Mathf.Abs(kv.Value.x - cur.x) < 0.5f && Mathf.Abs(kv.Value.y - cur.y) < 0.5f) continue;
                // Returning to zero has to be written out: leaving the tag away
                // would keep the previous margin in force.
                string t = kv.Value.x < 0.5f && kv.Value.y < 0.5f ? "<margin=0>" : Tag(kv.Value);
                // Positions are recorded in the built string, which is the text the next pass's
                // line starts point into.
                inserted.Add(new KeyValuePair<int, int>(sb.Length, t.Length));
                sb.Append(t);
                cur = kv.Value;
            }
            sb.Append(source, cut, source.Length - cut);
            return sb.ToString();
        }

        private static bool Same(SortedDictionary<int, Vector2> a, SortedDictionary<int, Vector2> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                if (!b.TryGetValue(kv.Key, out var v) ||
                    Mathf.Abs(v.x - kv.Value.x) > 1f || Mathf.Abs(v.y - kv.Value.y) > 1f)
                    return false;
            }
            return true;
        }
    }
}
