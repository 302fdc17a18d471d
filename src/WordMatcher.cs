/*
 * Scores how closely recognised speech matches each spell's word forms. Normalize reduces text to
 * folded lowercase letters and digits. Candidates breaks a phrase into whole, single-word and
 * neighbouring-pair strings. Similarity turns Levenshtein distance into a score from 0 to 1, and
 * Best runs every candidate from every alternative against every bound spell, keeping the winner
 * and the runner-up.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Galdr
{
    // Fuzzy matching of a spoken phrase against a spell's word forms, by edit distance.
    public static class WordMatcher
    {
        // Mild positional weight between the alternatives Vosk returns for one phrase
        // (best first); later alternatives are slightly discounted.
        static readonly float[] AltWeight = { 1f, 0.97f, 0.94f };

        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Lowercasing comes before the pack's folding, so fold rules only ever see lowercase
            // text; with no fold rules, "Fire Bolt!" becomes "firebolt".
            var folded = VoiceLang.Fold(s.ToLowerInvariant());
            for (int i = 0; i < folded.Length; i++)
            {
                char c = folded[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Per-thread, so concurrent calls never share rows; thread-static fields get no
        /// initializer per thread, hence the null check below.
        /// </summary>
        [ThreadStatic] static int[] _bufA, _bufB;

        public static int Levenshtein(string a, string b)
        {
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            if (_bufA == null || _bufA.Length < b.Length + 1)
            {
                _bufA = new int[b.Length + 16];
                _bufB = new int[b.Length + 16];
            }
            int[] prev = _bufA, cur = _bufB;
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                // Swapping makes the row just filled the previous one, so after the last pass prev
                // holds the final row; "kat" against "cat" ends at 1.
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }

        public struct Result
        {
            public SpellState Spell;
            public float Score;
            public float Second;          // the best NON-winning spell's score
            public SpellState Runner;     // who the runner-up is
            public string Heard;          // the candidate that scored Score
        }

        public static float Similarity(string a, string b)
        {
            // Empty input scores 0 even against another empty string; otherwise "firebot" against
            // "firebolt" is 1 − 1/8 = 0.875.
            if (a.Length == 0 || b.Length == 0) return 0f;
            if (a == b) return 1f;
            int max = Math.Max(a.Length, b.Length);
            return 1f - (float)Levenshtein(a, b) / max;
        }

        // The whole phrase, each word of it and each pair of neighbouring words are all
        // offered as candidates.
        public static List<string> Candidates(string phrase)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(phrase)) return list;
            var whole = Normalize(phrase);
            if (whole.Length > 0) list.Add(whole);
            // Words are split from the raw phrase and normalised one by one, so a word made only
            // of punctuation is dropped and its neighbours pair up across it.
            var words = phrase.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var parts = new List<string>();
            foreach (var w in words)
            {
                var n = Normalize(w);
                if (n.Length > 0) parts.Add(n);
            }
            for (int i = 0; i < parts.Count; i++)
            {
                // "fire bolt" gives "firebolt", "fire" and "bolt"; the pair "firebolt" is skipped
                // because it equals the whole phrase.
                if (!list.Contains(parts[i])) list.Add(parts[i]);
                if (i + 1 < parts.Count)
                {
                    var two = parts[i] + parts[i + 1];
                    if (!list.Contains(two)) list.Add(two);
                }
            }
            return list;
        }

        // Best score of any candidate against any of a spell's forms.
        public static float ScoreAgainst(List<string> candidates, List<string> forms)
        {
            string heard;
            return ScoreAgainst(candidates, forms, out heard);
        }

        public static float ScoreAgainst(List<string> candidates, List<string> forms, out string heard)
        {
            float best = 0f;
            heard = null;
            foreach (var c in candidates)
                foreach (var f in forms)
                {
                    var sim = Similarity(c, f);
                    // Strictly greater, so the first candidate to reach the best score keeps it;
                    // if every score is 0, heard stays null.
                    if (sim > best) { best = sim; heard = c; }
                }
            return best;
        }

        // First alternative wins on ties, so the order Vosk returns them in is preserved.
        public static Result Best(string[] texts, IEnumerable<SpellState> bound)
        {
            var cands = new List<string>();
            var weights = new List<float>();
            for (int t = 0; t < texts.Length; t++)
            {
                var w = AltWeight[Math.Min(t, AltWeight.Length - 1)];
                foreach (var c in Candidates(texts[t]))
                {
                    // A candidate keeps the weight of the first alternative it appears in, which
                    // is its highest, since the weights only fall; the third and later
                    // alternatives all take the last weight.
                    if (cands.Contains(c)) continue;
                    cands.Add(c);
                    weights.Add(w);
                }
            }

            var best = new Result();
            foreach (var s in bound)
            {
                string heard = null;
                float sb = 0f;
                var forms = s.Forms;
                if (forms != null) for (int i = 0; i < cands.Count; i++)
                    foreach (var f in forms)
                    {
                        // A 0.9 match heard in the second alternative scores 0.9 × 0.97 = 0.873.
                        var sim = Similarity(cands[i], f) * weights[i];
                        if (sim > sb) { sb = sim; heard = cands[i]; }
                    }
                // Scores of 0.8, 0.9 and 0.85 in turn end with the 0.9 spell winning and 0.85 as
                // Second; a later spell that only ties the winner becomes the runner-up instead.
                if (sb > best.Score)
                {
                    best.Heard = heard;
                    best.Second = best.Score; best.Runner = best.Spell;
                    best.Score = sb; best.Spell = s;
                }
                else if (sb > best.Second) { best.Second = sb; best.Runner = s; }
            }
            // With no texts, or with no spell scoring above 0, Spell stays null and Score stays 0.
            return best;
        }
    }
}
