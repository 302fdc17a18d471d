using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    public class SpellDef
    {
        public string Id;
        public Element Element;
        public int Tier;                 // 0 = passive charm
        public SpellKind Kind;
        public float Power, Mana, Cooldown;
        public Element HybA, HybB;

        // Live-tunable config. When present these are read instead of the literal defaults above.
        public SyncedFloat CfgPower, CfgMana, CfgCooldown;
        public string Name { get { return Lang.T("spell." + Id + ".name"); } }
        public string Desc { get { return Lang.T("spell." + Id + ".desc"); } }
        public string PowerLabel { get { return Lang.T("spell." + Id + ".label"); } }
        public bool IsHybrid { get { return this.Element == Element.Hybrid; } }
        // Live base values with the literal fallback (used before config builds)
        public float BasePower { get { return CfgPower != null ? CfgPower.Value : Power; } }
        public float BaseMana { get { return CfgMana != null ? CfgMana.Value : Mana; } }
        public float BaseCooldown { get { return CfgCooldown != null ? CfgCooldown.Value : Cooldown; } }
        public Color Color
        {
            get
            {
                if (!IsHybrid) return SpellDefs.ElementColor(Element);
                return Color.Lerp(SpellDefs.ElementColor(HybA), SpellDefs.ElementColor(HybB), 0.5f);
            }
        }
        public int HybridIndex = -1;
    }

    public static class Progression
    {
        public const int MaxRank = 10;
        public const float AltarRadius = 6f;

        static PlayerMagicData D { get { return MagicController.Instance != null ? MagicController.Instance.Data : null; } }

        // Read live from config whenever something asks. It only ever matters as
        // "Ranks >= threshold" next to Ranks(), so every caller gets it right away.
        public static int Threshold { get { return Mathf.Max(0, Mathf.RoundToInt(GaldrConfig.Threshold.Value)); } }

        public static SpellState State(SpellDef d) { var x = D; return x == null ? null : x.Get(d.Id, false); }
        public static bool Unlocked(SpellDef d)
        {
            // Charms keep no unlock state of their own; they follow their element's T2 word.
            if (d != null && d.Tier == 0) return Unlocked(SpellDefs.Get(d.Element, 2)); // charms unlock with their T2 word
            var x = State(d); return x != null && x.unlocked;
        }
        public static int Ranks(SpellDef d) { var x = State(d); return (x != null && x.unlocked) ? x.TotalRanks : 0; }
        public static int Rank(SpellDef d, int stat) { var x = State(d); return (x != null && x.unlocked) ? x.ranks[stat] : 0; }
        public static bool IsNative(SpellDef d) { var x = D; return x != null && !d.IsHybrid && (int)d.Element == x.native; }
        /// <summary>
        /// Hybrids never pay the foreign multiplier.
        /// </summary>
        public static float Mult(SpellDef d) { return d.IsHybrid || IsNative(d) ? 1f : GaldrConfig.ForeignMult.Value; }

        // Knowledge is pooled across all spells
        // Each rank's cost is the tier base times that rank number, times the foreign multiplier off-element
        public static int RankCost(SpellDef d, int stat) { return Mathf.RoundToInt(RankBaseOf(d) * (Rank(d, stat) + 1) * Mult(d)); }
        /// <summary>
        /// Tier 0 and any tier past the end of RankBase price at 0.
        /// </summary>
        static float RankBaseOf(SpellDef d)
        {
            var a = GaldrConfig.RankBase;
            return d.Tier >= 1 && d.Tier < a.Length && a[d.Tier] != null ? a[d.Tier].Value : 0f;
        }
        // One-time gate price, charged when the word is opened. The native T1 is free.
        public static int OpenCost(SpellDef d)
        {
            if (d.Tier == 0 || (d.Tier == 1 && IsNative(d))) return 0;
            var a = GaldrConfig.OpenPrice;
            return d.Tier < a.Length && a[d.Tier] != null ? Mathf.RoundToInt(a[d.Tier].Value * Mult(d)) : 0;
        }

        // Why a word can't open yet, or null if it can.
        public static string OpenBlocker(SpellDef d)
        {
            var x = D;
            if (x == null) return Lang.T("progression.no_character");
            if (x.native < 0) return Lang.T("progression.choose_your_native_element_first");
            if (Unlocked(d)) return Lang.T("progression.already_unlocked");
            if (d.Tier == 0) return Lang.F("progression.gate_charm", SpellDefs.Get(d.Element, 2).Name); // only after that element's T2 word

            int th = Threshold;
            // Boss gates apply to tiers 3..6 only, indexed by tier, so BossGate must hold entries
            // up to index 6. An empty value means no boss is needed. The boss check runs before
            // the rank checks, so its message wins.
            var bg = d.Tier >= 3 && d.Tier <= 6 ? GaldrConfig.BossGate[d.Tier] : null;
            var need = bg != null ? bg.Value : "";
            if (!string.IsNullOrEmpty(need) && !BossDefeated(need)) return Lang.F("progression.gate_boss", BossName(need));

            if (d.IsHybrid)
            {
                // With a native part, a hybrid needs Threshold ranks on native T5 and on the other
                // element's T2. With no native part, it needs both parts' T4 words opened and
                // ranked instead.
                var nat = (Element)x.native;
                Element other;
                if (nat == d.HybA) other = d.HybB;
                else if (nat == d.HybB) other = d.HybA;
                else
                { // neither part is native: each part via its own element's T4 word
                    foreach (Element el in new[] { d.HybA, d.HybB })
                    {
                        var er = SpellDefs.Get(el, 4);
                        if (!Unlocked(er)) return Lang.F("progression.gate_prev", er.Name);
                        if (Ranks(er) < th) return Lang.F("progression.gate_ranks_el", th, er.Name, SpellDefs.ElementName(el));
                    }
                    return null;
                }
                var mine5 = SpellDefs.Get(nat, 5); var their2 = SpellDefs.Get(other, 2);
                if (Ranks(mine5) < th) return Lang.F("progression.gate_ranks", th, mine5.Name);
                if (Ranks(their2) < th) return Lang.F("progression.gate_ranks_el", th, their2.Name, SpellDefs.ElementName(other));
                return null;
            }
            if (d.Tier == 1)
            {
                if (IsNative(d)) return null;
                var need2 = SpellDefs.Get((Element)x.native, 1);
                if (Ranks(need2) < th) return Lang.F("progression.gate_ranks_native", th, need2.Name);
                return null;
            }
            var prev = SpellDefs.Get(d.Element, d.Tier - 1);
            if (!Unlocked(prev)) return Lang.F("progression.gate_prev", prev.Name);
            if (Ranks(prev) < th) return Lang.F("progression.gate_ranks", th, prev.Name);
            return null;
        }

        // How far up a word has been opened for an element
        public static int TopTier(Element e)
        {
            int t = 0;
            // Returns the highest opened tier 1..5, even if a lower one is still closed.
            for (int i = 1; i <= 5; i++) if (Unlocked(SpellDefs.Get(e, i))) t = i;
            return t;
        }
        // Foreign elements open once the native T1 word holds Threshold ranks.
        public static bool ForeignOpen()
        {
            var x = D;
            if (x == null || x.native < 0) return false;
            return Ranks(SpellDefs.Get(((Element)x.native), 1)) >= Threshold;
        }
        // An element is known if it is native, any of its words is open, or
        // foreign knowledge is open. Known words show in the book even while
        // still locked: knowing the word isn't the same as being able to say it.
        public static bool ElementKnown(Element e)
        {
            var x = D;
            if (x == null || x.native < 0) return false;
            return (int)e == x.native || TopTier(e) > 0 || ForeignOpen();
        }

        // Whether this word shows in the book at all. One rule, because both lists
        // ask it: an unopened word shows only when the word below it is done (the
        // ladder 1..5, or a combination whose parts are both reached). Walk down a
        // word and the ones after it appear. The entry word to any element shows
        // as soon as the element is known.
        public static bool Visible(SpellDef d)
        {
            if (d == null) return false;
            var x = D;
            if (x == null || x.native < 0) return false;
            if (Unlocked(d)) return true;
            var nat = (Element)x.native;
            if (d.IsHybrid)
            {
                // A hybrid shows one step before it can open: with a native part, native T4 is
                // open (opening needs native T5); otherwise both parts must reach T3 (opening
                // needs each part's T4).
                if (d.HybA == nat || d.HybB == nat) return TopTier(nat) >= 4;
                return TopTier(d.HybA) >= 3 && TopTier(d.HybB) >= 3;
            }
            if (!ElementKnown(d.Element)) return false;
            if (d.Tier == 0) return Visible(SpellDefs.Get(d.Element, 2));
            // Opened tiers plus the single next one show.
            return d.Tier <= TopTier(d.Element) + 1;
        }

        // The boss that must be beaten before a word can be opened, or "" for none
        public static string GateKey(SpellDef d)
        {
            var bg = d != null && d.Tier >= 3 && d.Tier <= 6 ? GaldrConfig.BossGate[d.Tier] : null;
            return bg != null ? bg.Value : "";
        }

        /// <summary>
        /// The D dereference is reached only when OpenBlocker returned null, and OpenBlocker never
        /// returns null without character data, so the short-circuit keeps this from touching a
        /// missing D.
        /// </summary>
        public static bool CanOpen(SpellDef d) { return OpenBlocker(d) == null && D.knowledge >= OpenCost(d); }
        public static bool TryOpen(SpellDef d)
        {
            if (!CanOpen(d)) return false;
            Stats.OnSpend("open", OpenCost(d));
            D.knowledge -= OpenCost(d);
            D.Get(d.Id, true).unlocked = true; MagicController.Instance.MarkDirty();
            // Celebrate the unlock in the usual pop-up at the top of the screen
            try { if (MessageHud.instance != null) MessageHud.instance.QueueUnlockMsg(GameArt.Spell(d), Lang.T(d.Tier == 0 ? "unlock.charm" : d.IsHybrid ? "unlock.hybrid" : "unlock.spell"), d.Name); } catch { }
            // opening a T2 word wears its element's charm if none is worn yet
            if (d.Tier == 2 && string.IsNullOrEmpty(D.passive))
            { var w0 = SpellDefs.Get(d.Element, 0); if (w0 != null && Unlocked(w0)) D.passive = w0.Id; }
            // opening a T2 word tells the player a charm came with it
            if (d.Tier == 2) Hugin("galdr_bless", Lang.T("progression.charm"), Lang.T("progression.with_the_second_tier_your"));
            return true;
        }

        public static bool CanBuyRank(SpellDef d, int stat) { return D != null && Unlocked(d) && Rank(d, stat) < MaxRank && D.knowledge >= RankCost(d, stat); }
        public static bool TryBuyRank(SpellDef d, int stat)
        {
            if (!CanBuyRank(d, stat)) return false;
            Stats.OnSpend("rank", RankCost(d, stat));
            D.knowledge -= RankCost(d, stat);
            D.Get(d.Id, true).ranks[stat]++; MagicController.Instance.MarkDirty(); return true;
        }

        // Core skill of you as the caster: each rank is the base cost times the
        // next rank number, so build it up or specialise, you choose
        public static int CoreCost(int stat) { return Mathf.RoundToInt(GaldrConfig.CoreRankBase.Value * (D.core[stat] + 1)); }
        public static bool TryBuyCore(int stat)
        {
            if (D == null || D.core[stat] >= MaxRank || D.knowledge < CoreCost(stat)) return false;
            Stats.OnSpend("core", CoreCost(stat));
            D.knowledge -= CoreCost(stat); D.core[stat]++; MagicController.Instance.MarkDirty();
            return true;
        }

        // Stat columns in the words window: a word's own power, mana, cooldown
        public static readonly Tx[] StatNames = { new Tx("progression.power"), new Tx("progression.mana"), new Tx("progression.cooldown") };
        public static readonly Tx[] CoreNames = { new Tx("progression.mana_pool"), new Tx("progression.mana_regen"), new Tx("progression.might") }; // core skills: mana pool, mana regen, might

        // Picking your first element binds you to it: its T1 word opens right
        // away and is given.
        public static void ChooseNative(Element e)
        {
            var x = D;
            // Binding happens only while no native is chosen (native < 0), so later calls do
            // nothing.
            if (x == null || x.native >= 0) return;
            x.native = (int)e;
            var first = SpellDefs.Get(e, 1);
            var firstSt = x.Get(first.Id, true);
            firstSt.unlocked = true;
            // Starter words come from each language pack, folded to the
            // recognizer's spelling.
            var starter = GiveStarterWords(firstSt, e);
            AutoAdd(first); // the free word is worn by default
            MagicController.Instance.MarkDirty();
            if (!string.IsNullOrEmpty(starter))
                Hugin("galdr_bind", Lang.T("progression.element"), Lang.F("progression.starter_word", starter, first.Name, BookText.Key(GaldrConfig.CastKey.Value)));
            else
                Hugin("galdr_bind", Lang.T("progression.element"), Lang.F("progression.bind_first", BookText.Key(GaldrConfig.CastKey.Value)));
        }

        // Seeds each language pack's starter forms (key starter.<element number>,
        // a comma list) into the word's empty form slots. Returns the display word
        // for the current language (or the first found), or null for no entry.
        static string GiveStarterWords(SpellState st, Element e)
        {
            string current = null;
            foreach (var p in Lang.Packs)
            {
                // Only packs with a voice model installed get starter forms.
                if (VoiceLang.ModelDir(p.Code) == null) continue;
                string fams; if (!p.S.TryGetValue("starter." + (int)e, out fams) || string.IsNullOrEmpty(fams)) continue;
                // Never clobber a player's own casts: seed only an empty slot.
                if (st.FormsFor(p.Code) != null && st.FormsFor(p.Code).Count > 0) continue;
                string[] parts = fams.Split(',');
                var list = new System.Collections.Generic.List<string>();
                foreach (var raw0 in parts)
                {
                    var w = raw0.Trim().ToLowerInvariant();
                    // Fold pairs are applied in the dictionary's order, so one replacement's
                    // output can be matched by a later key.
                    foreach (var kv in p.Fold) if (kv.Key.Length > 0) w = w.Replace(kv.Key, kv.Value);
                    var sb = new System.Text.StringBuilder();
                    // Anything not a letter or digit is dropped after folding; words that end up
                    // empty or duplicated are skipped.
                    foreach (var ch in w) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                    w = sb.ToString();
                    if (w.Length > 0 && !list.Contains(w)) list.Add(w);
                }
                if (list.Count == 0) continue;
                st.SetFormsFor(p.Code, list);
                if (st.nameBy == null) st.nameBy = new System.Collections.Generic.Dictionary<string, string>();
                // The display name is the raw first entry even if that entry folded to nothing and
                // was dropped.
                st.nameBy[p.Code] = parts[0].Trim(); // keep the diacritics
                // The current voice language wins; otherwise the first pack that seeded forms
                // supplies the word.
                if (p.Code == VoiceLang.Current || current == null)
                    current = parts[0].Trim();
            }
            return current;
        }

        /// <summary>
        /// No player or a failed lookup counts as seen, so callers stay quiet rather than nag.
        /// </summary>
        public static bool Seen(string key) { var p = Player.m_localPlayer; try { return p == null || p.HaveSeenTutorial(key); } catch { return true; } }
        // Hugin delivers a tutorial popup once per character, registered on the
        // fly under the given key.
        public static bool Hugin(string key, string topic, string text)
        {
            try
            {
                var player = Player.m_localPlayer; var tut = Tutorial.instance;
                if (player == null || tut == null || tut.m_texts == null) return false;
                if (player.HaveSeenTutorial(key)) return false; // already told on this character
                // The text is registered only once, so repeat calls don't grow the tutorial list.
                if (!tut.m_texts.Exists(delegate(Tutorial.TutorialText t) { return t != null && t.m_name == key; }))
                    tut.m_texts.Add(new Tutorial.TutorialText { m_name = key, m_label = Lang.T("treewindow.galdr"), m_topic = topic, m_text = text });
                player.ShowTutorial(key, false);
                Hints.MarkShown();
                Stats.OnSeen("h", key);
                return true;
            }
            catch (Exception) { return false; } // a failing popup mustn't take the caller down with it
        }

        // Forget everything down to knowledge back (respec at the altar). Full value back.
        public static int RefundValue()
        {
            if (D == null) return 0;
            float v = 0f;
            foreach (var s in D.spells)
            {
                var d = SpellDefs.Get(s.id); if (d == null) continue;
                // Going from rank r-1 to r cost base*r*Mult, so summing r = 1..rank returns
                // exactly what RankCost charged. Example: base 10, foreign 1.5, rank 3 gives 15 +
                // 30 + 45 = 90. It uses today's config, so a retuned base refunds at the new
                // price, and rounding happens once on the total rather than per purchase.
                float baseCost = RankBaseOf(d) * Mult(d);
                for (int st = 0; st < 3; st++)
                    for (int r = 1; r <= s.ranks[st]; r++) v += baseCost * r;
            }
            for (int c = 0; c < 3; c++)
                for (int r = 1; r <= D.core[c]; r++) v += GaldrConfig.CoreRankBase.Value * r;
            return Mathf.RoundToInt(v);
        }
        public static void Respec()
        {
            if (D == null) return;
            Stats.OnSpend("refund", RefundValue());
            // RefundValue must be read before the ranks and core are zeroed below, or it would
            // come back as 0. Words stay opened and their open prices are not returned.
            D.knowledge += RefundValue();
            foreach (var s in D.spells) s.ranks = new int[3];
            D.core = new int[3];
            MagicController.Instance.MarkDirty();
            Stats.OnRespec();
        }

        // Boss keys map to a localized name, else the boss's own name
        public static string BossName(string key)
        {
            if (Lang.Has("boss." + key)) return Lang.T("boss." + key);
            var b = Bosses.ByKey(key); return b == null ? key : Bosses.NameOf(b);
        }
        public static bool BossDefeated(string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            var p = Player.m_localPlayer;
            if (p == null) return false;
            try
            {
                // HaveUniqueKey is looked up by name; if it is absent or throws, only the global
                // key counts.
                var m = AccessTools.Method(typeof(Player), "HaveUniqueKey", new Type[] { typeof(string) });
                if (m != null && (bool)m.Invoke(p, new object[] { key })) return true;
            }
            catch { }
            return false;
        }
        public static float BossesDefeated()
        {
            if (ZoneSystem.instance == null) return 0f;
            int n = 0;
            foreach (var k in GaldrConfig.BossKeys) if (ZoneSystem.instance.GetGlobalKey(k)) n++;
            foreach (var b in Bosses.Extra) if (Bosses.Defeated(b)) n++;
            return n; // built-in and extra bosses both count
        }

        // ----- live tuned values: base (config) + rank upgrades -----
        public static float PowerOf(SpellDef d)
        {
            if (d.Tier == 0) return d.BasePower; // charms don't scale with rank
            // Example: base 20, power rank 3, 0.1 per rank gives 20 * 1.3 = 26 before DamageMult.
            float p = d.BasePower * (1f + Rank(d, 0) * GaldrConfig.PowerPerRank.Value);
            // These kinds don't take the damage multiplier
            if (d.Kind == SpellKind.Blink || d.Kind == SpellKind.Freeze || d.Kind == SpellKind.Fear || d.Kind == SpellKind.Curse || d.Kind == SpellKind.Resurrect || d.Kind == SpellKind.SoulHarvest || d.Kind == SpellKind.HelGate) return p;
            return p * DamageMult(d);
        }
        // Multiplier that angles a word's power without raising its knowledge price:
        // bosses beaten (resonance), core might, your skill in the word's path,
        // mana foods eaten, whatever gear you're wearing, and current conditions.
        public static float DamageMult(SpellDef d)
        {
            float res = 1f + BossesDefeated() * GaldrConfig.Resonance.Value;
            float might = D != null ? 1f + D.core[2] * GaldrConfig.CoreMightPerRank.Value : 1f; // core "might"
            float skill = 1f; var p = Player.m_localPlayer;
            // Example: start 0.5, bonus 1, skill factor 0.5 gives 1.0. On any failure skill stays
            // 1.
            if (p != null) { try { skill = GaldrConfig.SkillStart.Value + p.GetSkillFactor(SkillOf(d)) * GaldrConfig.SkillBonus.Value; } catch { } } // your skill in the word's path
            // Each mana food charm level adds 5%.
            float charm = 1f + ManaFoods.CharmLevel(p) * 0.05f; // mana foods angle the power too, not just the mana cost
            return res * might * skill * charm * ArmorSets.PowerMult(d) * Conditions.EnvMult(d) * Foci.PowerMult(d) * Staves.PowerMult(d);
        }
        // The skill a word trains: Dark and Life words use Blood Magic, all
        // others Elemental Magic; a hybrid goes by its first part.
        public static Skills.SkillType SkillOf(SpellDef d)
        {
            // A null word falls back to Fire and so to Elemental Magic.
            var el = d == null ? Element.Fire : d.IsHybrid ? d.HybA : d.Element;
            return el == Element.Dark || el == Element.Life ? Skills.SkillType.BloodMagic : Skills.SkillType.ElementalMagic;
        }
        // Already discounted by equipped gear, so every stat read sees it
        public static float ManaOf(SpellDef d) { return d.BaseMana * Mathf.Max(0.05f, 1f - Rank(d, 1) * GaldrConfig.ManaPerRank.Value) * ArmorSets.ManaMult(d); }
        /// <summary>
        /// The floor is MinCooldown, or the base cooldown if that is shorter. Example: base 10,
        /// rank 5 at 0.1 per rank gives 5 before gear; MinCooldown 2 stops gear below 2, while a
        /// base of 1 floors at 1.
        /// </summary>
        public static float CooldownOf(SpellDef d) { return Mathf.Max(d.BaseCooldown * Mathf.Max(0.05f, 1f - Rank(d, 2) * GaldrConfig.CooldownPerRank.Value) * Foci.CooldownMult(d) * ArmorSets.CooldownMult(d), Mathf.Min(GaldrConfig.MinCooldown.Value, d.BaseCooldown)); }

        public static System.Collections.Generic.IEnumerable<SpellState> BoundSpells()
        {
            PlayerMagicData data = D; if (data == null) yield break;
            foreach (var s in data.spells) if (s.unlocked && s.HasWord) yield return s;
        }

        // ----- preset (your loadout of bound words) -----
        public static int LoadoutSlots { get { return Mathf.Clamp(Mathf.RoundToInt(GaldrConfig.LoadoutSlots.Value), 1, 40); } }
        // Word order: by element in enum order, then tier with the charm last.
        public static int Order(SpellDef a, SpellDef b)
        {
            if (a.Element != b.Element) return a.Element.CompareTo(b.Element);
            // Charms map to 9 so they sort after every real tier.
            int ta = a.Tier == 0 ? 9 : a.Tier, tb = b.Tier == 0 ? 9 : b.Tier;
            return ta.CompareTo(tb);
        }
        // The loadout, kept in word order. First boot (or after a save from
        // before there was a loadout) starts from the bound words in order.
        public static System.Collections.Generic.List<string> Loadout()
        {
            var D0 = D;
            // A fresh list is handed out without data, so anything added to it is not kept.
            if (D0 == null) return new System.Collections.Generic.List<string>();
            // Seeded only once; loadoutSet is set even when no words qualify, so an empty loadout
            // is not rebuilt.
            if (!D0.loadoutSet)
            {
                D0.loadoutSet = true; D0.loadout.Clear();
                var starter = new System.Collections.Generic.List<SpellDef>();
                foreach (var s in D0.spells)
                {
                    var d = SpellDefs.Get(s.id);
                    if (d != null && s.unlocked && s.AnyWord) starter.Add(d);
                }
                starter.Sort(Order);
                foreach (var d in starter)
                {
                    if (D0.loadout.Count >= LoadoutSlots) break;
                    D0.loadout.Add(d.Id);
                }
                if (MagicController.Instance != null) MagicController.Instance.MarkDirty();
            }
            return D0.loadout;
        }
        public static bool InLoadout(SpellDef d)
        {
            if (d == null || D == null) return false;
            int i = Loadout().IndexOf(d.Id);
            // The list can be longer than LoadoutSlots after the slot setting is lowered; entries
            // past it are inactive.
            return i >= 0 && i < LoadoutSlots; // only your first N bound slots are active
        }
        public static int LoadoutUsed()
        {
            int n = 0;
            foreach (var id in Loadout())
            {
                var d = SpellDefs.Get(id);
                if (d != null && Unlocked(d)) n++;
            }
            return Mathf.Min(n, LoadoutSlots);
        }
        public static System.Collections.Generic.IEnumerable<SpellState> ActiveSpells()
        {
            PlayerMagicData data = D; if (data == null) yield break;
            var names = Loadout();
            for (int i = 0; i < names.Count && i < LoadoutSlots; i++)
            {
                var s = data.Get(names[i], false);
                // Charms sit outside the loadout and are never yielded here.
                if (s != null && s.unlocked && !IsCharm(s.id)) yield return s;
            }
        }

        public static bool NearAltar()
        {
            var p = Player.m_localPlayer;
            return p != null && Altar.Near(p.transform.position, AltarRadius);
        }
        static bool IsCharm(string id) { SpellDef d = SpellDefs.Get(id); return d != null && d.Tier == 0; }

        // Charms are worn at most one at a time; the same key toggles.
        public static void SetPassive(SpellDef d)
        {
            var x = D;
            if (x == null) return;
            // A null word or the worn charm clears it; any other word must be an opened tier 0
            // charm to be worn.
            if (d == null || d.Id == x.passive) { x.passive = ""; MagicController.Msg(Lang.T("passive.off")); }
            else
            {
                if (d.Tier != 0 || !Unlocked(d)) return;
                x.passive = d.Id; MagicController.Msg(Lang.F("passive.on", d.Name));
            }
            MagicController.Instance.MarkDirty();
        }
        public static bool IsWorn(SpellDef d) { return d != null && D != null && D.passive == d.Id; }

        // Keep a freshly bound word in your loadout: into a free slot if there is
        // one, otherwise it stays bound but you say so plainly.
        public static void AutoAdd(SpellDef d)
        {
            if (d == null || D == null || d.Tier == 0) return;
            var list = Loadout();
            if (list.Contains(d.Id)) return;
            // list is the same object CleanLoadout edits, so the count below already reflects the
            // cleanup.
            CleanLoadout();
            if (list.Count >= LoadoutSlots)
            {
                MagicController.Msg(Lang.F("loadout.bound_not_added", d.Name, LoadoutSlots));
                // First time you can't take it on: Hugin explains the loadout, offered once under a key of its own
                Hugin("galdr_loadout", Lang.T("loadout.title"), Lang.F("hints.loadout_full", LoadoutSlots));
                return;
            }
            list.Add(d.Id);
            MagicController.Instance.MarkDirty();
        }
        // Drop slotted words that are no longer bound (forgot at the altar)
        static void CleanLoadout()
        {
            var list = Loadout();
            list.RemoveAll(delegate (string id) { var d = SpellDefs.Get(id); return d == null || !Unlocked(d) || d.Tier == 0; });
            while (list.Count > LoadoutSlots) list.RemoveAt(list.Count - 1);
        }

        // Three saved loadouts: bind a set once, then swap to it instantly at
        // the altar instead of toggling words off and on.
        public static bool SwitchPreset(int i)
        {
            var D0 = D;
            if (D0 == null || i < 0 || i > 2 || i == D0.preset) return false;
            if (!NearAltar()) { MagicController.Msg(Lang.T("loadout.at_altar")); return false; }
            var list = Loadout();
            // The current list is saved into its slot before swapping. A slot never saved starts
            // as a copy of the current loadout.
            D0.presets[D0.preset] = new System.Collections.Generic.List<string>(list); D0.presetSet[D0.preset] = true; // save current
            var next = D0.presetSet[i] ? new System.Collections.Generic.List<string>(D0.presets[i]) : new System.Collections.Generic.List<string>(list); // empty: copy current
            // The list is refilled in place, so the object held as D0.loadout stays the same.
            list.Clear(); list.AddRange(next); D0.preset = i;
            Stats.Act("preset", 1);
            // A saved preset can name words forgotten since, so it is cleaned after loading.
            CleanLoadout();
            MagicController.Instance.MarkDirty();
            MagicController.Msg(Lang.F("loadout.preset_on", i + 1, LoadoutUsed(), LoadoutSlots));
            return true;
        }

        // Fold a word in or out of the loadout. Anywhere you stand may ADD into
        // a free slot; taking a word out still needs the altar.
        public static bool CanToggleHere(SpellDef d)
        {
            if (d == null || D == null) return false;
            if (NearAltar()) return true;
            var list = Loadout();
            // Away from the altar only an add into a free slot is allowed; removals need the
            // altar.
            return !list.Contains(d.Id) && list.Count < LoadoutSlots;
        }
        public static bool ToggleLoadout(SpellDef d)
        {
            if (d == null || D == null) return false;
            var list = Loadout();
            // Cleaning runs before the altar check so slots freed by forgotten words count as
            // free.
            CleanLoadout();
            if (!CanToggleHere(d)) { MagicController.Msg(Lang.T("loadout.at_altar")); return false; }
            if (list.Contains(d.Id))
            {
                list.Remove(d.Id); MagicController.Instance.MarkDirty();
                MagicController.Msg(Lang.F("loadout.removed", MagicController.Instance.DisplayName(d)));
                return true;
            }
            var st = State(d);
            if (st == null || !st.unlocked || d.Tier == 0) return false;
            if (list.Count >= LoadoutSlots) { MagicController.Msg(Lang.F("loadout.full", LoadoutSlots)); return false; }
            list.Add(d.Id); MagicController.Instance.MarkDirty();
            MagicController.Msg(Lang.F("loadout.added", MagicController.Instance.DisplayName(d), list.Count, LoadoutSlots));
            return true;
        }
    }
}
