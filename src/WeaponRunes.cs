/*
 * The local player's single active weapon rune lives in static fields. Inscribe checks tier,
 * weapon, cooldown and mana, then spends mana and sets the element, hit count and expiry. It also
 * adds a status effect for the HUD and writes the ZDO flag that RuneGlow reads on every client.
 * OnDamage is given the local player's outgoing hits; it adds the element's bonus through Apply
 * and spends a hit. Tick runs at most every half second and clears the rune on expiry, on death or
 * when the status effect vanishes. Voice, Quick and Keys are the ways to choose an element to
 * inscribe.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The weapon rune. Inscribed on the weapon in hand, the next blows carry that element too,
    /// for a number of hits or seconds. An element's rune needs the third tier of its branch.
    /// </summary>
    public static class WeaponRunes
    {
        /// <summary>
        /// One key serves as the ZDO flag name, the status effect category and the one-time hint
        /// id.
        /// </summary>
        public const string ZdoKey = "galdr_rune";

        public const int MinTier = 3;

        /// <summary>
        /// _active is null when there is no rune. _ctx is built at inscription with the element's
        /// first-tier spell, and damage reactions, the chronicle and the skill raise read it.
        /// </summary>
        private static Element? _active;
        private static int _hitsLeft;
        private static float _until, _nextCast, _nextTick;
        /// <summary>
        /// _rewarded limits the reward and skill gain to the first landed blow of each inscription.
        /// _busy is set during Apply so that a bonus strike reaching OnDamage again is ignored.
        /// </summary>
        private static bool _rewarded, _busy;
        private static CastContext _ctx;
        /// <summary>
        /// One status effect is cached per element index, 0–4.
        /// </summary>
        private static readonly StatusEffect[] Effects = new StatusEffect[5];

        public static bool Active => _active != null;
        public static Element? Current => _active;
        public static int HitsLeft => _hitsLeft;

        /// <summary>
        /// Runes count as enabled while the config entry is not yet bound.
        /// </summary>
        private static bool Enabled => GaldrConfig.WeaponRunes == null || GaldrConfig.WeaponRunes.Value;

        private static StatusEffect Make(Element e)
        {
            int k = (int)e;
            // Effects are created once per element and reused, so ObjectDB and the player's SEMan
            // hold the same instance.
            if (Effects[k] != null) return Effects[k];
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "GaldrRune_" + e;
            se.m_name = (string)new Tx("rune.name." + k.ToString());
            se.m_tooltip = (string)new Tx("rune.tip." + k.ToString());
            se.m_icon = GameArt.Element(e);
            se.m_ttl = 60f;
            se.m_category = ZdoKey;
            return Effects[k] = se;
        }

        public static string Name(Element e) { return Lang.T("rune.name." + ((int)e).ToString()); }

        public static void RegisterObjectDB(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            foreach (Element e in SpellDefs.Ring)
            {
                var se = Make(e);
                // The Contains check keeps repeated registrations from adding duplicates.
                if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
            }
        }

        /// <summary>Inscribes an element's rune: mana, a two-second cast delay, the status effect and the glow flag.</summary>
        public static string Inscribe(Player p, Element e)
        {
            var ctl = MagicController.Instance;
            if (p == null || ctl == null || ctl.Data == null || p.IsDead() || (int)e >= 5) return "log.not_now";
            if (!Enabled) return "log.not_now";
            // A negative native value blocks inscription.
            if (ctl.Data.native < 0) return "log.not_now";
            if (Progression.TopTier(e) < MinTier)
            {
                MagicController.Msg(Lang.F("rune.locked", SpellDefs.ElementName(e)));
                return "log.rune_locked";
            }
            // The rune is for a weapon, not a staff.
            if (Staves.InHand(p) != null)
            {
                MagicController.Msg(Lang.T("rune.need_weapon"));
                return "log.no_target";
            }
            // The cooldown refusal is silent; no message is shown.
            if (Time.time < _nextCast) return "log.cooldown";

            float mana = Mathf.Max(0f, GaldrConfig.RuneMana.Value);
            if (!ctl.InfiniteMana && ctl.Mana < mana)
            {
                MagicController.Msg(Lang.T("magiccontroller.not_enough_mana"));
                ctl.FlashNoMana();
                return "log.no_mana";
            }
            var sem = p.GetSEMan();
            if (sem == null) return "log.not_now";

            // Clear runs before mana is spent, so any earlier rune is dropped along with its
            // status effect and flag, without a message.
            Clear(p, false);                            // the one rune at a time
            if (!ctl.InfiniteMana) ctl.Mana -= mana;
            _nextCast = Time.time + 2f;                 // the cast delay, as on a staff

            _active = e;
            // The hit count is rounded and floored at 1, so 4.4 gives 4 and 0 gives 1. The
            // duration is floored at 5 seconds.
            _hitsLeft = Mathf.Max(1, Mathf.RoundToInt(GaldrConfig.RuneHits.Value));
            float seconds = Mathf.Max(5f, GaldrConfig.RuneSeconds.Value);
            _until = Time.time + seconds;
            _rewarded = false;

            var def = SpellDefs.Get(e, 1);
            _ctx = new CastContext { P = p, D = def, Power = 0f };

            var se = Make(e);
            // The name and tooltip are refreshed from Lang on every inscription, replacing the
            // text set when the effect was created.
            se.m_name = Name(e);
            se.m_tooltip = Lang.T("rune.tip." + ((int)e).ToString());
            // The effect's lifetime equals the rune's seconds, so the HUD countdown ends together
            // with _until.
            se.m_ttl = seconds;
            sem.AddStatusEffect(se, true, 0, 0f, -1);        // HUD icon, countdown, status effect list

            // The flag stores the element plus one, keeping 0 free for "no rune".
            SetFlag(p, (int)e + 1);
            // The effects and noise sit in a try block so that a failure there can't stop the
            // message, chronicle and stats that follow.
            try
            {
                Net.Fx(FxType.Aura, def.Id, Vector3.zero, Vector3.zero, 1.2f, 1.2f, 0f, p, 0, null);
                Net.Fx(FxType.Cast, def.Id, p.transform.position, Vector3.zero, 0f, 0f, 0f, null);
                p.AddNoise(10f);
            }
            catch { }

            MagicController.Msg(Lang.F("rune.on", Name(e), _hitsLeft, Lang.Plural(_hitsLeft, "plural.blows")));

            Chronicle.Rune();

            if (!Progression.Seen("galdr_rune_used"))
                Progression.Hugin("galdr_rune_used", Lang.T("rune.title"), Lang.T("rune.hint_used"));
            Stats.OnRune((int)e);
            // The returned string is a log key; Voice passes it on to VoiceHelp.Note.
            return "log.rune";
        }

        private static void SetFlag(Player p, int value)
        {
            try
            {
                ZNetView nv = p == null ? null : p.GetComponent<ZNetView>();
                // Only the owner of the ZDO writes, and only when the value changes, which keeps
                // repeated calls from making redundant writes.
                if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetInt(ZdoKey, 0) != value)
                    nv.GetZDO().Set(ZdoKey, value);
            }
            catch { }
        }

        private static void Clear(Player p, bool tell)
        {
            // Clear does nothing without a rune, so callers may call it freely.
            if (_active == null) return;
            var e = _active.Value;
            _active = null;
            _ctx = null;
            try
            {
                var sem = p == null ? null : p.GetSEMan();
                // The status effect is found by the stable hash of its name, "GaldrRune_" plus the
                // element.
                int hash = Make(e).name.GetStableHashCode();
                if (sem != null && sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, true);
            }
            catch { }
            // The flag resets even when removing the status effect threw.
            SetFlag(p, 0);
            if (tell) MagicController.Msg(Lang.F("rune.off", Name(e)));
        }

        /// <summary>Runebearers show it too; and the HUD clears if the effect went out unseen.</summary>
        public static void Tick()
        {
            if (Time.time < _nextTick) return;
            // Tick is throttled to twice a second, and RuneGlow below runs at the same rate.
            _nextTick = Time.time + 0.5f;
            var self = Player.m_localPlayer;
            if (self != null)
            {
                if (_active != null)
                {
                    // The rune counts as gone on death, on expiry, or when its status effect is no
                    // longer on the player.
                    bool gone = self.IsDead() || Time.time > _until;
                    if (!gone)
                    {
                        var sem = self.GetSEMan();
                        gone = sem == null || !sem.HaveStatusEffect(Make(_active.Value).name.GetStableHashCode());
                    }
                    // The "rune off" message is skipped when the player is dead.
                    if (gone) Clear(self, !self.IsDead());
                }
                else SetFlag(self, 0);

                // The hint shows only once, after some element reaches MinTier, and only while no
                // magic UI or book window is open.
                if (Enabled && !Progression.Seen(ZdoKey) && !MagicController.Instance.UiOpen
                    && !BookWindow.IsOpen && AnyUnlocked())
                    Progression.Hugin(ZdoKey, Lang.T("rune.title"), Lang.T("rune.hint"));
            }
            RuneGlow.Tick();
        }

        public static bool AnyUnlocked()
        {
            foreach (Element e in SpellDefs.Ring) if (Progression.TopTier(e) >= MinTier) return true;
            return false;
        }

        /// <summary>A blow of the local player's on an enemy: the rune adds its element and spends a hit.</summary>
        public static void OnDamage(Character target, HitData hit)
        {
            // _busy drops nested calls caused by the rune's own bonus damage.
            if (_busy || _active == null || hit == null || target == null) return;
            var self = Player.m_localPlayer;
            if (self == null || _ctx == null || self.IsDead() || target == self) return;
            // Hits from this mod's own spells, from magic skills and from anyone but the local
            // player never trigger the rune.
            if (Combat.IsOurs(hit)) return;
            if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic) return;
            if (hit.GetAttacker() != self) return;
            // Expiry is checked here as well, because Tick only notices it up to half a second
            // late.
            if (Time.time > _until)
            {
                Clear(self, true);
                return;
            }
            // Blows on non-enemies and blows dealing no damage don't spend a hit.
            if (!Combat.IsEnemy(target, self)) return;

            float dealt = hit.GetTotalDamage();
            if (dealt <= 0f) return;

            var e = _active.Value;
            // The share is the configured share plus 0.03 per tier above 3. With a share of 0.2 at
            // tier 5, it is 0.26, so 50 damage dealt gives 13, and RuneMinDamage acts as a floor.
            float share = Mathf.Max(0f, GaldrConfig.RuneShare.Value) + 0.03f * Mathf.Max(0, Progression.TopTier(e) - MinTier);
            float bonus = Mathf.Max(GaldrConfig.RuneMinDamage.Value, dealt * share);

            // _busy is cleared in finally, so an exception can't leave the rune blocked. A failed
            // Apply is logged, and the hit is still spent.
            _busy = true;
            try
            {
                Apply(self, e, target, hit, bonus);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Weapon rune: " + ex.Message);
            }
            finally
            {
                _busy = false;
            }

            // The reward and the skill raise come once per inscription, on the first qualifying
            // blow.
            if (!_rewarded)
            {
                _rewarded = true;
                Rewards.MarkActive();
                Rewards.Add(GaldrConfig.RuneMana.Value * 0.1f * GaldrConfig.CastPerTier.Value, Lang.T("spellcaster.spells"), "cast");
                try { self.RaiseSkill(Progression.SkillOf(_ctx != null ? _ctx.D : SpellDefs.Get(e, 1)), 1f); }
                catch { }
            }

            // The hit count drops on every qualifying blow, and at zero the rune clears with a
            // message.
            if (--_hitsLeft <= 0) Clear(self, true);
        }

        /// <summary>Deals a rune's bonus damage, with the target's element multiplier and reactions.</summary>
        private static void Strike(Player p, Character t, float amount, DmgType type, Vector3 dir)
        {
            if (t == null || t.IsDead() || amount <= 0f) return;
            // Players skip the element multiplier, while Reactions.Before applies to every target.
            // The chronicle records the damage after both multipliers.
            float mult = (t.IsPlayer() ? 1f : Combat.ElementMult(t, type)) * Reactions.Before(_ctx, t, amount, type);
            Combat.Damage(p, t, amount * mult, type, dir);
            Chronicle.Hit(_ctx.D, amount * mult);
        }

        private static void Apply(Player p, Element e, Character target, HitData hit, float bonus)
        {
            // The hit point is used when it is set, and otherwise the target's centre.
            Vector3 at = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : target.GetCenterPoint();
            Vector3 dir = Combat.DirFrom(p.transform.position, target);
            string id = _ctx.D.Id;

            switch (e)
            {
                case Element.Fire:
                    Strike(p, target, bonus, DmgType.Fire, dir);
                    Net.Fx(FxType.Impact, id, at, dir, 0.6f, 0f, 0f, null);
                    break;
                case Element.Ice:
                    // Ice deals 70% of the bonus as frost and slows the target for 2.5 s.
                    Strike(p, target, bonus * 0.7f, DmgType.Frost, dir);
                    Net.Effect(target, EffectType.Slow, 2.5f, 0.7f);
                    Net.Fx(FxType.Impact, id, at, dir, 0.6f, 0f, 0f, null);
                    break;
                case Element.Lightning:
                {
                    Character other = null;
                    // Lightning jumps to the nearest other enemy within 5 units of the target's
                    // centre for 1.2× the bonus; with none in range it strikes the target for
                    // 0.8×. A bonus of 10 gives 12 on the neighbour or 8 on the target.
                    float best = 5f;
                    Vector3 from = target.GetCenterPoint();
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c == target || !Combat.IsEnemy(c, p)) continue;
                        float d = Vector3.Distance(c.GetCenterPoint(), from);
                        if (d < best) { best = d; other = c; }
                    }
                    if (other != null)
                    {
                        Strike(p, other, bonus * 1.2f, DmgType.Lightning, Combat.DirFrom(from, other));
                        Net.Fx(FxType.Bolt, id, from, other.GetCenterPoint(), 0f, 0f, 0f, null);
                    }
                    else
                    {
                        Strike(p, target, bonus * 0.8f, DmgType.Lightning, dir);
                        Net.Fx(FxType.Impact, id, at, dir, 0.6f, 0f, 0f, null);
                    }
                    break;
                }
                case Element.Dark:
                {
                    // Half the bonus as spirit damage; the caster regains mana.
                    Strike(p, target, bonus * 0.5f, DmgType.Spirit, dir);
                    var ctl = MagicController.Instance;
                    // The mana regained is capped at MaxMana.
                    if (ctl != null) ctl.Mana = Mathf.Min(ctl.MaxMana(), ctl.Mana + Mathf.Max(0f, GaldrConfig.RuneManaReturn.Value));
                    Net.Fx(FxType.Impact, id, at, dir, 0.6f, 0f, 0f, null);
                    break;
                }
                case Element.Life:
                    // Heals the caster for half the bonus.
                    Combat.Heal(p, p, Mathf.Max(1f, bonus * 0.5f));
                    Net.Fx(FxType.Impact, id, at, dir, 0.5f, 0f, 0f, null);
                    break;
            }
        }

        // ------------------------------------------------------------------ speech

        private static string[] Split(string key)
        {
            // Entries are separated by ',' or '|', and empty entries are dropped.
            return Lang.T(key).Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The universal rune words of the active language, normalised, for the voice.</summary>
        private static bool IsRuneWord(string normalized)
        {
            // An empty word never counts as a rune word.
            if (normalized.Length == 0) return false;
            foreach (string w in Split("voice.rune_words"))
                if (WordMatcher.Normalize(w) == normalized) return true;
            return false;
        }

        /// <summary>The normalised words of a heard text.</summary>
        private static List<string> Words(string text)
        {
            var keep = new List<string>();
            if (string.IsNullOrEmpty(text)) return keep;
            // Words split on spaces and tabs, and any that normalise to empty are dropped.
            foreach (string w in text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = WordMatcher.Normalize(w);
                if (n.Length > 0) keep.Add(n);
            }
            return keep;
        }

        public static bool HasRuneWord(string text)
        {
            if (!Enabled) return false;
            foreach (string n in Words(text))
                if (IsRuneWord(n)) return true;
            return false;
        }

        /// <summary>The element words, separated by ';' in the order of SpellDefs.Ring.</summary>
        private static Element? ElementWord(string normalized)
        {
            string[] groups = Lang.T("voice.rune_elements").Split(';');
            // The i-th ';' group maps to SpellDefs.Ring[i], and groups beyond the ring are
            // ignored. The first matching word wins.
            for (int i = 0; i < groups.Length && i < SpellDefs.Ring.Length; i++)
            {
                foreach (string w in groups[i].Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
                    if (WordMatcher.Normalize(w) == normalized) return SpellDefs.Ring[i];
            }
            return null;
        }

        private static Element ElementOf(SpellDef d)
        {
            // A hybrid spell counts as its first element, HybA.
            return d.IsHybrid ? d.HybA : d.Element;
        }

        /// <summary>A heard phrase with a rune word: the element is named, taken from a spell's name, or the last cast's.</summary>
        public static bool Voice(Player p, string[] texts, WordMatcher.Result match, SpellDef lastCast)
        {
            if (!Enabled || texts == null || texts.Length == 0) return false;
            var ctl = MagicController.Instance;
            if (ctl == null || ctl.Data == null) return false;

            List<string> rest = null;
            string heard = texts[0];
            string runeWord = null;
            // The first alternative text holding a rune word wins. Its remaining words, without
            // the rune word, become rest.
            foreach (string text in texts)
            {
                var words = Words(text);
                int at = words.FindIndex(IsRuneWord);
                if (at >= 0)
                {
                    runeWord = words[at];
                    words.RemoveAt(at);
                    rest = words;
                    heard = text;
                    break;
                }
            }
            // Without a rune word this returns false, leaving the phrase to the caller.
            if (rest == null) return false;

            // A spell whose own name holds the rune word is cast instead.
            if (match.Spell != null && match.Score >= GaldrConfig.MatchThreshold.Value
                && match.Heard != null && match.Heard.Contains(runeWord))
                return false;

            // The first word in rest that names an element decides.
            Element? e = null;
            foreach (string w in rest)
            {
                e = ElementWord(w);
                if (e != null) break;
            }

            var result = new WordMatcher.Result { Score = 1f };
            // When no element is named but other words remain, they are matched as a spell name
            // among the bound spells, and that spell's element is used. If nothing matches, the
            // player is asked which element, and the phrase still counts as handled.
            if (e == null && rest.Count > 0)
            {
                var best = WordMatcher.Best(new[] { string.Join(" ", rest.ToArray()) }, Progression.BoundSpells());
                if (best.Spell != null && best.Score >= GaldrConfig.MatchThreshold.Value)
                {
                    var def = SpellDefs.Get(best.Spell.id);
                    if (def != null)
                    {
                        e = ElementOf(def);
                        result = best;
                    }
                }
                if (e == null)
                {
                    MagicController.Msg(Lang.T("rune.which"));
                    VoiceHelp.Note(heard, result, "log.unknown");
                    return true;
                }
            }

            // A bare rune word falls back to the last cast's element, or to the native element
            // clamped to 0–4.
            if (e == null)
                e = (Element)(lastCast != null ? (int)ElementOf(lastCast) : Mathf.Clamp(ctl.Data.native, 0, 4));
            VoiceHelp.Note(heard, result, Inscribe(p, e.Value));
            return true;
        }

        /// <summary>The rune of the last cast's element, or of the native one.</summary>
        public static bool Quick(Player p, SpellDef lastCast)
        {
            if (!Enabled) return false;
            var ctl = MagicController.Instance;
            if (ctl == null || ctl.Data == null) return false;
            // The result of Inscribe is ignored here; true only means the request was handled.
            Inscribe(p, (Element)(lastCast != null ? (int)ElementOf(lastCast) : Mathf.Clamp(ctl.Data.native, 0, 4)));
            return true;
        }

        /// <summary>0 for the quick rune; Shift with a number for the element of that quick slot.</summary>
        public static bool Keys(Player p, SpellDef lastCast)
        {
            if (!Enabled) return false;
            var ctl = MagicController.Instance;
            if (ctl == null || ctl.Data == null) return false;

            // Pressing 0 needs no Shift.
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0))
                return Quick(p, lastCast);
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return false;

            // Shift with a number covers up to LoadoutSlots keys, at most nine. A slot beyond the
            // filled quick slots reports that it is empty and still counts as handled.
            for (int n = Mathf.Min(9, Progression.LoadoutSlots), i = 0; i < n; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                {
                    var slots = MagicController.QuickSlots();
                    if (i >= slots.Count)
                    {
                        MagicController.Msg(Lang.F("quick.empty", i + 1));
                        return true;
                    }
                    Inscribe(p, ElementOf(slots[i]));
                    return true;
                }
            }
            return false;
        }
    }
}
