/*
 * Applies the spending rules to the active character's magic progress, reading
 * MagicController.Instance.Data on every access. The unlock rules decide which tiers are visible
 * and which can be opened, using rank thresholds, boss gates and hybrid conditions. The cost rules
 * price unlocks and ranks from synced config, with a multiplier for foreign elements. Purchases
 * deduct knowledge, change the stored state and call MarkDirty, and Respec refunds every rank with
 * the same price formula. Final cast values combine ranks with config, bosses killed, core might,
 * skill and equipment multipliers.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The progression logic. The cost of the next rank is the base cost
    /// times the rank being bought, so every purchased rank makes the next
    /// one dearer.
    /// </summary>
    public static class Progression
    {
        public const int MaxRank = 10;

        /// <summary>
        /// Null when no controller exists. Methods that dereference it without a check rely on
        /// their callers having checked first.
        /// </summary>
        private static PlayerMagicData D
        {
            get { return MagicController.Instance != null ? MagicController.Instance.Data : null; }
        }

        /// <summary>
        /// Rounded and clamped to at least 0, so 14.6 gives 15 and -3 gives 0.
        /// </summary>
        public static int Threshold
        {
            get { return Mathf.Max(0, Mathf.RoundToInt(GaldrConfig.Threshold.Value)); }
        }

        public static SpellState State(SpellDef d)
        {
            return D != null ? D.Get(d.Id, false) : null;
        }

        public static bool Unlocked(SpellDef d)
        {
            // A tier-0 charm has no unlock of its own. It counts as unlocked exactly when tier 2
            // of its element is.
            if (d != null && d.Tier == 0) return Unlocked(SpellDefs.Get(d.Element, 2));
            SpellState s = State(d);
            return s != null && s.unlocked;
        }

        public static int Ranks(SpellDef d)
        {
            SpellState s = State(d);
            // A locked spell reports 0 ranks even if its stored ranks are non-zero.
            return s == null || !s.unlocked ? 0 : s.TotalRanks;
        }

        public static int Rank(SpellDef d, int stat)
        {
            SpellState s = State(d);
            return s == null || !s.unlocked ? 0 : s.ranks[stat];
        }

        public static bool IsNative(SpellDef d)
        {
            // Hybrids are never native. Returns false while no character data exists.
            return D != null && !d.IsHybrid && (int)d.Element == D.native;
        }

        /// <summary>
        /// Cost multiplier for spells outside the native element: it applies to
        /// opening and to every rank. Native and hybrid spells cost the base price.
        /// </summary>
        public static float Mult(SpellDef d)
        {
            if (d.IsHybrid || IsNative(d)) return 1f;
            return GaldrConfig.ForeignMult.Value;
        }

        public static int RankCost(SpellDef d, int stat)
        {
            // Example: base 10, power rank 2 already owned, foreign multiplier 1.5. Then next is 3
            // and the cost is round(10 × 3 × 1.5) = 45.
            int next = Rank(d, stat) + 1;     // buying the 1st, 2nd, ... rank
            return Mathf.RoundToInt(RankBaseOf(d) * next * Mult(d));
        }

        private static float RankBaseOf(SpellDef d)
        {
            SyncedFloat[] b = GaldrConfig.RankBase;
            // Indexed by tier. Tier 0, and any tier past the end of the config array, is priced at
            // 0.
            return d.Tier >= 1 && d.Tier < b.Length && b[d.Tier] != null ? b[d.Tier].Value : 0f;
        }

        /// <summary>The price of a tier (foreign — multiplied by the increment).</summary>
        public static int OpenCost(SpellDef d)
        {
            if (d.Tier == 0 || (d.Tier == 1 && IsNative(d))) return 0;  // tier 1 of the native element is free
            SyncedFloat[] p = GaldrConfig.OpenPrice;
            // A tier beyond the config array costs nothing to open.
            return d.Tier < p.Length && p[d.Tier] != null
                ? Mathf.RoundToInt(p[d.Tier].Value * Mult(d))
                : 0;
        }

        /// <summary>Why a tier cannot be opened right now; null = it can.</summary>
        public static string OpenBlocker(SpellDef d)
        {
            // The checks run in this order and the first failure is the message returned, so a
            // missing boss is reported before missing ranks.
            if (D == null) return Lang.T("Нет персонажа", "No character");
            if (D.native < 0) return Lang.T("Сначала выберите родную стихию", "Choose your native element first");
            if (Unlocked(d)) return Lang.T("Уже открыто", "Already unlocked");
            if (d.Tier == 0) return Lang.T("Откроется вместе с «", "Unlocks together with «") + SpellDefs.Get(d.Element, 2).Name + "»";
            int th = Threshold;
            // Only tiers 3 to 6 can be boss-gated. An empty gate value means no boss is needed.
            SyncedString gate = d.Tier >= 3 && d.Tier <= 6 ? GaldrConfig.BossGate[d.Tier] : null;
            string key = gate != null ? gate.Value : "";
            if (!string.IsNullOrEmpty(key) && !BossDefeated(key))
                return Lang.T("Нужно одолеть: ", "Requires defeating: ") + BossName(key);
            if (d.IsHybrid)
            {
                // A hybrid is opened only by a caster native to one of its elements:
                // it needs the native 5th tier and the other element's 2nd tier.
                Element nat = (Element)D.native, other;
                // The other element is the member of the pair that is not native. For example, an
                // A+B hybrid for a caster native to B needs tier 5 of B and tier 2 of A.
                if (nat == d.HybA) other = d.HybB;
                else if (nat == d.HybB) other = d.HybA;
                else return Lang.T("Доступно только магам стихий «", "Only for casters whose native element is «") + SpellDefs.ElementName(d.HybA) + Lang.T("» и «", "» or «") + SpellDefs.ElementName(d.HybB) + "»";
                SpellDef a = SpellDefs.Get(nat, 5), b = SpellDefs.Get(other, 2);
                if (Ranks(a) < th) return Lang.T("Нужно ", "Needs ") + th + Lang.T("/30 рангов в «", "/30 ranks in «") + a.Name + "»";
                if (Ranks(b) < th) return Lang.T("Нужно ", "Needs ") + th + Lang.T("/30 рангов в «", "/30 ranks in «") + b.Name + "» (" + SpellDefs.ElementName(other) + ")";
                return null;
            }
            if (d.Tier == 1)
            {
                // The caster's own tier 1 is opened by the element choice. A foreign tier 1 needs
                // the threshold of ranks in the native tier-1 spell.
                if (IsNative(d)) return null;
                SpellDef native = SpellDefs.Get((Element)D.native, 1);
                if (Ranks(native) < th) return Lang.T("Нужно ", "Needs ") + th + Lang.T("/30 рангов в родном «", "/30 ranks in your native «") + native.Name + "»";
                return null;
            }
            // Tier 2 and above need the previous tier of the same element unlocked and holding at
            // least the threshold of total ranks.
            SpellDef prev = SpellDefs.Get(d.Element, d.Tier - 1);
            if (!Unlocked(prev)) return Lang.T("Сначала откройте «", "Unlock «") + prev.Name + Lang.T("»", "» first");
            if (Ranks(prev) < th) return Lang.T("Нужно ", "Needs ") + th + Lang.T("/30 рангов в «", "/30 ranks in «") + prev.Name + "»";
            return null;
        }

        /// <summary>Highest unlocked tier of the element.</summary>
        public static int TopTier(Element e)
        {
            int t = 0;
            // Does not require the tiers in between to be open. Returns 0 when none of tiers 1 to
            // 5 is unlocked.
            for (int i = 1; i <= 5; i++) if (Unlocked(SpellDefs.Get(e, i))) t = i;
            return t;
        }

        /// <summary>Whether the native tier-1 spell has reached the threshold, opening foreign elements.</summary>
        public static bool ForeignOpen()
        {
            if (D == null || D.native < 0) return false;
            return Ranks(SpellDefs.Get((Element)D.native, 1)) >= Threshold;
        }

        /// <summary>
        /// Whether the element is known: it is the native one, one of its tiers
        /// is open, or foreign elements have been opened.
        /// </summary>
        public static bool ElementKnown(Element e)
        {
            if (D == null || D.native < 0) return false;
            return (int)e == D.native || TopTier(e) > 0 || ForeignOpen();
        }

        /// <summary>Whether the tier is shown at all.</summary>
        public static bool Visible(SpellDef d)
        {
            if (d == null || D == null || D.native < 0) return false;
            if (Unlocked(d)) return true;
            Element nat = (Element)D.native;
            // A hybrid appears only if it contains the native element and that element has tier 4
            // or higher open.
            if (d.IsHybrid) return (d.HybA == nat || d.HybB == nat) && TopTier(nat) >= 4;
            if (!ElementKnown(d.Element)) return false;
            if (d.Tier == 0) return Visible(SpellDefs.Get(d.Element, 2));
            // Shows the unlocked tiers plus the next one: a top tier of 2 shows tiers 1 to 3, and
            // an element with nothing open shows only tier 1.
            return d.Tier <= TopTier(d.Element) + 1;
        }

        public static string GateKey(SpellDef d)
        {
            // Same lookup as in OpenBlocker. Returns an empty string when the tier is not gated.
            SyncedString g = d != null && d.Tier >= 3 && d.Tier <= 6 ? GaldrConfig.BossGate[d.Tier] : null;
            return g != null ? g.Value : "";
        }

        public static bool CanOpen(SpellDef d)
        {
            // When D is null, OpenBlocker returns a message, so the knowledge check is never
            // reached.
            return OpenBlocker(d) == null && D.knowledge >= OpenCost(d);
        }

        public static bool TryOpen(SpellDef d)
        {
            if (!CanOpen(d)) return false;
            // The cost is deducted before the unlock, and both run only after CanOpen has passed
            // with the same price.
            D.knowledge -= OpenCost(d);
            D.Get(d.Id, true).unlocked = true;
            MagicController.Instance.MarkDirty();
            // Reaching tier 2 also opens the element's charm, so the one-time charm note is shown.
            if (d.Tier == 2)
                Hugin("galdr_bless", Lang.T("Заговор", "Charm"),
                    Lang.T("Со второй ступенью вам открылся заговор стихии — знак на краю ветви. Дайте ему слово, и пять минут он будет вас беречь. Медовухи вам больше не понадобятся.",
                           "With the second tier your element's charm has opened to you — the sign at the end of the branch. Give it a word, and it will guard you for five minutes. You will have no more need of meads."));
            return true;
        }

        public static bool CanBuyRank(SpellDef d, int stat)
        {
            // Ranks stop at MaxRank for each stat.
            return D != null && Unlocked(d) && Rank(d, stat) < MaxRank
                && D.knowledge >= RankCost(d, stat);
        }

        public static bool TryBuyRank(SpellDef d, int stat)
        {
            if (!CanBuyRank(d, stat)) return false;
            // RankCost is read before the rank is raised, so the price charged is for the rank
            // being bought.
            D.knowledge -= RankCost(d, stat);
            D.Get(d.Id, true).ranks[stat]++;
            MagicController.Instance.MarkDirty();
            return true;
        }

        /// <summary>
        /// Ordered like SpellState.ranks: power, mana, cooldown.
        /// </summary>
        public static readonly Tx[] StatNames = { new Tx("Сила", "Power"), new Tx("Мана", "Mana"), new Tx("Перезарядка", "Cooldown") };

        /// <summary>
        /// Keys are the world global keys set when each boss is killed; values are the Russian
        /// display names.
        /// </summary>
        private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
        {
            { "defeated_eikthyr", "Эйктюр" }, { "defeated_gdking", "Древний" },
            { "defeated_bonemass", "Масса костей" }, { "defeated_dragon", "Матерь" },
            { "defeated_goblinking", "Яглут" }, { "defeated_queen", "Королева" },
            { "defeated_fader", "Прародитель" },
        };

        public static string BossName(string key)
        {
            string ru;
            if (!BossNames.TryGetValue(key, out ru)) return key;
            if (!Lang.IsEn) return ru;
            string[] en = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
            // The English name is found from the Russian name's position in GaldrConfig.BossNames,
            // so the en array must follow that array's order. A name not found there stays in
            // Russian.
            int i = System.Array.IndexOf(GaldrConfig.BossNames, ru);
            return i >= 0 ? en[i] : ru;
        }

        public static bool BossDefeated(string key)
        {
            // A world key counts first; otherwise the player's own unique key is checked.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            // The character's unique keys are reached through reflection with a guard.
            try
            {
                // The method is looked up by name on every call. Any failure in the lookup or the
                // call is swallowed, and the result is false.
                MethodInfo m = AccessTools.Method(typeof(Player), "HaveUniqueKey",
                    new[] { typeof(string) });
                if (m != null && (bool)m.Invoke(p, new object[] { key })) return true;
            }
            catch { /* without the method, only the world keys remain */ }
            return false;
        }

        /// <summary>
        /// Ordered like PlayerMagicData.core. Index 2, Might, feeds into PowerOf.
        /// </summary>
        public static readonly Tx[] CoreNames = { new Tx("Запас маны", "Mana pool"), new Tx("Восстановление маны", "Mana regen"), new Tx("Мощь", "Might") };

        public static int CoreCost(int stat)
        {
            // Same linear rule as spell ranks, but without the foreign multiplier. D must not be
            // null.
            return Mathf.RoundToInt(GaldrConfig.CoreRankBase.Value * (D.core[stat] + 1));
        }

        public static bool TryBuyCore(int stat)
        {
            // D is checked here before CoreCost, which reads D without a check.
            if (D == null || D.core[stat] >= MaxRank || D.knowledge < CoreCost(stat)) return false;
            D.knowledge -= CoreCost(stat);
            D.core[stat]++;
            MagicController.Instance.MarkDirty();
            return true;
        }

        public static void ChooseNative(Element e)
        {
            if (D == null || D.native >= 0) return;   // choosing is once and for all
            D.native = (int)e;
            // The native tier-1 spell is unlocked directly, at no cost.
            D.Get(SpellDefs.Get(e, 1).Id, true).unlocked = true;
            MagicController.Instance.MarkDirty();
            // Teach the first step of casting right after the choice, as a Hugin note.
            Hugin("galdr_bind", Lang.T("Стихия", "Element"),
                Lang.T("Стихия выбрана. Теперь дайте первому заклинанию слово: нажмите «Привязать слово», зажмите ",
                       "Your element is chosen. Now give your first spell a word: press «Bind word», hold ")
                + BookText.Key(GaldrConfig.CastKey.Value)
                + Lang.T(" и произнесите его трижды. Потом просто держите кнопку и говорите.",
                         " and speak it three times. After that, simply hold the button and speak."));
        }

        public static bool Seen(string key)
        {
            Player p = Player.m_localPlayer;
            // With no player, or if the call throws, the topic counts as seen.
            try { return p == null || p.HaveSeenTutorial(key); }
            catch { return true; }
        }

        /// <summary>
        /// Shows a Hugin note only if the character has not already seen this
        /// topic. Returns whether the note was shown.
        /// </summary>
        public static bool Hugin(string key, string topic, string text)
        {
            try
            {
                Player p = Player.m_localPlayer;
                Tutorial t = Tutorial.instance;
                // Needs a player and a tutorial instance. A topic already seen returns false
                // without adding any text.
                if (p == null || t == null || t.m_texts == null) return false;
                if (p.HaveSeenTutorial(key)) return false;
                // The text entry is added to the tutorial list only once per key, so repeated
                // calls do not duplicate it.
                if (!t.m_texts.Exists(delegate (Tutorial.TutorialText x)
                    { return x != null && x.m_name == key; }))
                {
                    t.m_texts.Add(new Tutorial.TutorialText
                    {
                        m_name = key,
                        m_label = Lang.T("Гальдр", "Galdr"),
                        m_topic = topic,
                        m_text = text,
                    });
                }
                p.ShowTutorial(key, false);   // the game does not show one already seen
                Hints.MarkShown();
                return true;
            }
            catch (System.Exception)
            {
                // Any exception yields false, as if nothing was shown.
                return false;
            }
        }

        /// <summary>
        /// How much knowledge all bought ranks cost in total, core ranks included:
        /// a stat with N ranks cost BaseCost*N*(N+1)/2.
        /// </summary>
        public static int RefundValue()
        {
            if (D == null) return 0;
            float total = 0f;
            foreach (SpellState s in D.spells)
            {
                SpellDef d = SpellDefs.Get(s.id);
                // Entries whose id is not in the catalogue add nothing.
                if (d == null) continue;
                // Uses the current config and native status, so the refund reflects today's prices
                // rather than the prices paid. Example: base 10, multiplier 1, three ranks: 10 +
                // 20 + 30 = 60 = 10 × 3 × 4 / 2.
                float basePrice = RankBaseOf(d) * Mult(d);
                for (int st = 0; st < 3; st++)
                    for (int r = 1; r <= s.ranks[st]; r++) total += basePrice * r;
            }
            for (int c = 0; c < 3; c++)
                for (int r = 1; r <= D.core[c]; r++) total += GaldrConfig.CoreRankBase.Value * r;
            return Mathf.RoundToInt(total);
        }

        public static void Respec()
        {
            if (D == null) return;
            // The refund is computed before the ranks are cleared, because RefundValue reads them.
            // Unlocks and the element choice are kept.
            D.knowledge += RefundValue();
            foreach (SpellState s in D.spells) s.ranks = new int[3];
            D.core = new int[3];
            MagicController.Instance.MarkDirty();
        }

        public static float PowerOf(SpellDef d)
        {
            // Charms ignore all ranks and multipliers.
            if (d.Tier == 0) return d.BasePower;
            // Example: base 20, power rank 3, 0.1 per rank gives 20 × 1.3 = 26.
            float p = d.BasePower * (1f + Rank(d, 0) * GaldrConfig.PowerPerRank.Value);
            // These effects are scaled by ranks only.
            if (d.Kind == SpellKind.Blink || d.Kind == SpellKind.Freeze
                || d.Kind == SpellKind.Fear || d.Kind == SpellKind.Curse || d.Kind == SpellKind.Resurrect
                || d.Kind == SpellKind.SoulHarvest || d.Kind == SpellKind.HelGate) return p;
            // Bosses defeated in this world.
            float resonance = 1f + BossesDefeated() * GaldrConfig.Resonance.Value;
            // Might deepens natural power.
            float might = D != null ? 1f + D.core[2] * GaldrConfig.CoreMightPerRank.Value : 1f;
            // The elemental magic skill adds a bonus.
            float train = 1f;
            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                try { train = 1f + lp.GetSkillFactor(Skills.SkillType.ElementalMagic) * GaldrConfig.SkillBonus.Value; }
                catch { /* if the skill fails to be read — without the bonus */ }
            }
            // Each charm level of mana food adds 5 percent. With no local player, lp is passed as
            // null.
            float food = 1f + ManaFoods.CharmLevel(lp) * 0.05f;
            return p * resonance * might * train * food * ArmorSets.PowerMult(d) * Conditions.EnvMult(d) * Foci.PowerMult(d);
        }

        public static float ManaOf(SpellDef d)
        {
            // The reduction is floored at 5 percent of the base. For example, 0.1 per rank at rank
            // 10 would reach 0, so the result is held at 0.05 × base.
            return d.BaseMana * Mathf.Max(0.05f, 1f - Rank(d, 1) * GaldrConfig.ManaPerRank.Value) * ArmorSets.ManaMult(d);
        }
        public static float CooldownOf(SpellDef d)
        {
            return d.BaseCooldown * Mathf.Max(0.05f, 1f - Rank(d, 2) * GaldrConfig.CooldownPerRank.Value) * Foci.CooldownMult(d);
        }
        // ---- Boss resonance ----
        // The number of bosses defeated in this world.
        public static float BossesDefeated()
        {
            // Counts world keys only, unlike BossDefeated, and returns a float for the resonance
            // multiplication.
            if (ZoneSystem.instance == null) return 0f;
            string[] bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
                "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
            int n = 0;
            foreach (string b in bosses) if (ZoneSystem.instance.GetGlobalKey(b)) n++;
            return n;
        }

        /// <summary>Unlocked spells that have a bound word.</summary>
        public static IEnumerable<SpellState> BoundSpells()
        {
            // Evaluated lazily: D is read when enumeration starts, not when the method is called.
            if (D == null) yield break;
            foreach (SpellState s in D.spells) if (s.unlocked && s.HasWord) yield return s;
        }
    }
}
