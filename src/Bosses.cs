using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Galdr counts the seven bosses the game knows plus any further bosses it can find
    /// among the prefabs. A boss that drops a known boss trophy is another form of a known
    /// one and is skipped; a boss without a trophy counts only if its boss order lies after
    /// the last known boss. Prefabs that share a root name (ending in _p1, _p2, ...) are
    /// tracked as one boss, named after the highest phase found.
    /// </summary>
    public static class Bosses
    {
        public sealed class Info
        {
            public string Token;
            public string Key;
            public readonly List<string> Keys = new List<string>();
            public string Trophy;
            public string Prefab;
            public string Root;
            public int Order;
            public int Phase;
        }

        public static readonly List<Info> Extra = new List<Info>();

        private static bool _found;

        /// <summary>Picks up the bosses that the game doesn't know about. Needs ZNetScene — call it after it's up.</summary>
        public static void Discover()
        {
            // The flag is set before the work starts, so a failure caught below is not retried. An
            // early return while ZNetScene is missing leaves the flag unset, so a later call can
            // still run.
            if (_found || ZNetScene.instance == null) return;
            _found = true;
            try
            {
                // boss order of the last boss the game knows about
                int lastKnown = int.MinValue;
                // Unknown bosses wait for a second pass because lastKnown must cover every known
                // boss before any "later than" test is made.
                var unknown = new List<KeyValuePair<GameObject, Character>>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    Character c = prefab.GetComponent<Character>();
                    if (c == null || !c.m_boss) continue;
                    // A boss that sets no global key could never be checked by Defeated, so it is
                    // skipped here.
                    if (string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) continue;
                    if (System.Array.IndexOf(GaldrConfig.BossTokens, c.m_name) >= 0
                        || System.Array.IndexOf(GaldrConfig.BossKeys, c.m_defeatSetGlobalKey) >= 0)
                    {
                        lastKnown = System.Math.Max(lastKnown, c.m_bossOrder);
                        continue;
                    }
                    unknown.Add(new KeyValuePair<GameObject, Character>(prefab, c));
                }

                foreach (var u in unknown)
                {
                    GameObject prefab = u.Key;
                    Character c = u.Value;

                    string trophy = null;
                    CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                    if (drop != null && drop.m_drops != null)
                        foreach (CharacterDrop.Drop d in drop.m_drops)
                            if (d != null && d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy"))
                            {
                                trophy = d.m_prefab.name;
                                break;
                            }

                    if (trophy != null && GameArt.IsBossTrophy(trophy))
                    {
                        Plugin.Log.LogInfo("Boss " + prefab.name + " (" + c.m_defeatSetGlobalKey
                            + ") is another form of a known Forsaken (" + trophy + ")");
                        continue;
                    }

                    // If none of the seven known bosses is among the prefabs, lastKnown stays at
                    // MinValue and no boss without a trophy counts.
                    bool laterThanForsaken = lastKnown != int.MinValue && c.m_bossOrder > lastKnown;
                    if (trophy == null && !laterThanForsaken)
                    {
                        Plugin.Log.LogInfo("Boss " + prefab.name + " (" + c.m_defeatSetGlobalKey
                            + ", order " + c.m_bossOrder
                            + ") has no trophy and comes before the last Forsaken — not counted");
                        continue;
                    }

                    int phase;
                    string root = Root(prefab.name, out phase);
                    // Phases are merged by root, so "X_p1" and "X_p2" share one Info and gather
                    // both defeat keys.
                    Info extra = Extra.Find(x => x.Root == root);
                    if (extra == null)
                    {
                        extra = new Info { Root = root, Order = c.m_bossOrder };
                        Extra.Add(extra);
                    }
                    if (!extra.Keys.Contains(c.m_defeatSetGlobalKey))
                        extra.Keys.Add(c.m_defeatSetGlobalKey);
                    if (trophy != null)
                        extra.Trophy = trophy;

                    // A new Info starts at Phase 0, so the first form with phase 1 or more fills
                    // it in. With >=, a later prefab of the same phase replaces an earlier one.
                    if (phase >= extra.Phase)
                    {
                        extra.Phase = phase;
                        extra.Prefab = prefab.name;
                        extra.Token = c.m_name;
                        extra.Key = c.m_defeatSetGlobalKey;
                        // Order only grows, and only from forms that win the phase test.
                        extra.Order = System.Math.Max(extra.Order, c.m_bossOrder);
                    }
                }

                // Ties are broken by key with an ordinal compare so slot numbers come out the same
                // every run. IndexOf and At both depend on this order.
                Extra.Sort((a, b) => a.Order != b.Order
                    ? a.Order.CompareTo(b.Order)
                    : string.CompareOrdinal(a.Key, b.Key));

                var found = new List<string>();
                foreach (Info e in Extra)
                    found.Add(e.Prefab + " (" + string.Join(", ", e.Keys.ToArray()) + (e.Trophy != null ? ", " + e.Trophy : "") + ", order " + e.Order + ")");
                Plugin.Log.LogInfo("Bosses beyond the first seven: "
                    + (found.Count > 0 ? string.Join("; ", found.ToArray()) : "none")
                    + " (last known order " + lastKnown + ")");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Bosses: " + e.Message); }
        }

        private static string Root(string name, out int phase)
        {
            phase = 1;
            // "Boss_p2" gives root "Boss" and phase 2. "Boss_pX", or a name that starts with "_p",
            // stays whole with phase 1.
            int p = name.LastIndexOf("_p", System.StringComparison.Ordinal);
            int num;
            if (p > 0 && int.TryParse(name.Substring(p + 2), out num))
            {
                phase = num;
                return name.Substring(0, p);
            }
            return name;
        }

        // ---------------------------------------- the first seven (known to the game)

        /// <summary>Slot of this boss: 0–6 for the first seven, after those for the extra bosses, or -1.</summary>
        public static int IndexOf(Character c)
        {
            if (c == null || !c.IsBoss()) return -1;
            int i = System.Array.IndexOf(GaldrConfig.BossTokens, c.m_name);
            if (i >= 0) return i;
            string prefab = Utils.GetPrefabName(c.gameObject);
            // Only the highest-phase prefab is stored, so a lower phase of an extra boss finds no
            // slot here.
            for (int j = 0; j < Extra.Count; j++)
                if (Extra[j].Prefab == prefab)
                    return GaldrConfig.BossKeys.Length + j;
            return -1;
        }

        private static Info At(int i)
        {
            // This is the inverse of IndexOf. Slots of the first seven give null, and Title then
            // shows the generic name.
            int j = i - GaldrConfig.BossKeys.Length;
            return j >= 0 && j < Extra.Count ? Extra[j] : null;
        }

        public static Info ByKey(string key)
        {
            foreach (Info e in Extra)
                if (e.Key == key || e.Keys.Contains(key)) return e;
            return null;
        }

        public static string Title(int i)
        {
            return NameOf(At(i));
        }

        public static string NameOf(Info x)
        {
            if (x == null) return Lang.T("boss.extra");
            // A failure in localization falls back to the raw token.
            try { if (Localization.instance != null) return Localization.instance.Localize(x.Token); }
            catch { }
            return x.Token;
        }

        // ---------------------------------------- across everything

        /// <summary>
        /// All the boss global keys Galdr knows of: the configured ones for the first seven,
        /// then the bosses beyond them.
        /// </summary>
        public static IEnumerable<string> AllKeys()
        {
            foreach (string k in GaldrConfig.BossKeys) yield return k;
            // Only the highest-phase key is given for each extra boss, not every entry in Keys.
            foreach (Info e in Extra) yield return e.Key;
        }

        public static bool Defeated(Info x)
        {
            if (x == null || ZoneSystem.instance == null) return false;
            // Any phase's key counts as a defeat.
            foreach (string k in x.Keys)
                if (ZoneSystem.instance.GetGlobalKey(k)) return true;
            return false;
        }
    }
}
