/*
 * Decides which bound spell an utterance names. Each recognizer text is normalized into candidate
 * strings (the whole phrase, single words and adjacent word pairs), and every candidate is
 * compared with every form of each spell by length-normalized Levenshtein similarity. Best returns
 * the top-scoring spell along with the runner-up's score. Matching is all-pairs, so the cost grows
 * with candidates times forms.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Galdr
{
    // Matches recognized speech against spell words; fuzzy on purpose.
    // Edit distance catches word endings/mispronunciations.
    public static class WordMatcher
    {
        // Lowercase, strip spaces/punctuation, ё→е. Kept letters and digits only.
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Lowercasing first turns Ё into ё, which the next step maps to е.
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (c == 'ё') c = 'е';
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        // Plain Levenshtein
        public static int Levenshtein(string a, string b)
        {
            // An empty side costs one edit per character of the other.
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            // Only two rows are kept and swapped; after the last swap prev holds the final row.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Takes the cheapest of insert, delete, or substitute/keep; e.g. "fire"
                    // against "fir" ends at 1.
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }

        // 1 = identical, 0 = totally different
        public static float Similarity(string a, string b)
        {
            // Either side empty scores 0, even when both are empty.
            if (a.Length == 0 || b.Length == 0) return 0;
            int maxLen = Math.Max(a.Length, b.Length);
            // The distance is divided by the longer length: "fire" against "fir" gives 1 - 1/4 =
            // 0.75.
            return 1f - (float)Levenshtein(a, b) / maxLen;
        }

        // All normalized candidates to try from a recognized hypothesis:
        // the whole phrase, each word, and each adjacent pair (two-word phrases).
        public static List<string> Candidates(string phrase)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(phrase)) return list;
            string whole = Normalize(phrase);
            if (whole.Length > 0) list.Add(whole);

            // Words are split only on spaces and tabs; a word that normalizes to nothing is
            // dropped, so its neighbours form a pair.
            var words = phrase.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var norms = new List<string>();
            foreach (var w in words)
            {
                string n = Normalize(w);
                if (n.Length > 0) norms.Add(n);
            }
            for (int i = 0; i < norms.Count; i++)
            {
                // E.g. "fire ball" yields "fireball", "fire" and "ball"; the pair equals the whole
                // phrase and is skipped.
                if (!list.Contains(norms[i])) list.Add(norms[i]);
                if (i + 1 < norms.Count)
                {
                    string pair = norms[i] + norms[i + 1];
                    if (!list.Contains(pair)) list.Add(pair);
                }
            }
            return list;
        }

        // Score of a recognized candidate set against one spell's forms.
        public static float ScoreAgainst(List<string> candidates, List<string> forms)
        {
            float best = 0;
            foreach (var c in candidates)
                foreach (var f in forms)
                {
                    // Keeps the best single similarity over all candidate and form pairs.
                    float s = Similarity(c, f);
                    if (s > best) best = s;
                }
            return best;
        }

        public struct Result
        {
            public SpellState Spell;
            public float Score;          // best similarity 0..1
            public float Second;         // runner-up spell score (for confusion handling)
        }

        // Score one utterance's texts (best first) against every bound spell.
        public static Result Best(string[] texts, IEnumerable<SpellState> bound)
        {
            // Candidates from all texts are pooled without duplicates, so an alternative
            // hypothesis can match as well as the top one.
            var candidates = new List<string>();
            foreach (var t in texts)
                foreach (var c in Candidates(t))
                    if (!candidates.Contains(c)) candidates.Add(c);

            // Defaults are a null Spell and both scores 0, which is what comes back with no bound
            // spells or when nothing scores above 0.
            var result = new Result();
            foreach (var sp in bound)
            {
                float s = ScoreAgainst(candidates, sp.forms);
                if (s > result.Score)
                {
                    // A new leader pushes the old best down to Second; a tie with the leader keeps
                    // the first spell and sets Second equal to Score.
                    result.Second = result.Score;
                    result.Score = s;
                    result.Spell = sp;
                }
                else if (s > result.Second)
                {
                    result.Second = s;
                }
            }
            return result;
        }
    }
}
