/*
 * Tracks short-lived elemental marks per character network ID and turns a hit of one element on a
 * marked target into a reaction with a damage multiplier. Before is the entry point for each hit.
 * It maps the damage type to an element, checks the target's marks, chooses a multiplier and side
 * effects, clears the consumed mark, and then lays the mark of the element just used. Marks change
 * only through SetMark, which broadcasts on Rpc. OnMark then calls Apply, which turns the relative
 * duration into a local Time.time on each peer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// One element reacts with a mark that something else left behind.
    /// Ice met while a burn is live gives steam. Fire met while ice is
    /// live shatters the ice. Lightning through a burn overloads, and
    /// through water it electrocutes. Darkness through lightning blights.
    /// Marks live for a few seconds and are shared through their own RPC.
    /// </summary>
    public static class Reactions
    {
        /// <summary>
        /// Each field holds the Time.time at which that mark ends. Zero, or any past time, means
        /// the mark is absent.
        /// </summary>
        private class Mark
        {
            public float Fire;
            public float Ice;
            public float Lightning;
            public float Frozen;
        }

        /// <summary>
        /// Frozen is a cast value kept beside the named elements, so it can share SetMark, Has,
        /// Left and the mark RPC.
        /// </summary>
        public const Element Frozen = (Element)9;
        private static readonly Dictionary<ZDOID, Mark> Marks = new Dictionary<ZDOID, Mark>();
        /// <summary>
        /// Time of the last reaction on each target, used to keep reactions on one target at least
        /// 1.5 seconds apart.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastReaction = new Dictionary<ZDOID, float>();
        private static float _nextSweep;

        // Which spell's visuals each reaction borrows.
        private static readonly Dictionary<string, string> ReactionSpell =
            new Dictionary<string, string>
            {
                { "Раскол", SpellDefs.Id(Element.Fire, 3) },
                { "Пар", SpellDefs.Id(Element.Ice, 2) },
                { "Перегрузка", SpellDefs.Id(Element.Lightning, 4) },
                { "Электрошок", SpellDefs.Id(Element.Lightning, 1) },
                { "Порча", SpellDefs.Id(Element.Dark, 2) }
            };

        public const string Rpc = "Galdr_Mark";

        /// <summary>
        /// Spirit damage counts as dark. Every other type gives null, which makes Before return 1
        /// and leave no mark.
        /// </summary>
        private static Element? ElementOf(DmgType t)
        {
            switch (t)
            {
                case DmgType.Fire: return Element.Fire;
                case DmgType.Frost: return Element.Ice;
                case DmgType.Lightning: return Element.Lightning;
                case DmgType.Spirit: return Element.Dark;
            }
            return null;
        }

        /// <summary>
        /// With create false, a missing entry gives null, which callers read as having no marks.
        /// </summary>
        private static Mark Get(Character c, bool create)
        {
            if (c == null) return null;
            ZDOID id = c.GetZDOID();
            Mark m;
            if (Marks.TryGetValue(id, out m)) return m;
            if (!create) return null;
            m = new Mark();
            Marks[id] = m;
            return m;
        }

        public static bool Burning(Character c) { return Has(c, Element.Fire); }

        private static bool Has(Character c, Element e)
        {
            Mark m = Get(c, false);
            if (m == null) return false;
            float t = Time.time;
            switch (e)
            {
                case Element.Fire: return m.Fire > t;
                case Element.Ice: return m.Ice > t;
                case Element.Lightning: return m.Lightning > t;
                case Frozen: return m.Frozen > t;
            }
            return false;
        }

        /// <summary>
        /// Returns the time remaining, which is negative once a mark has expired, or 0 when there
        /// is no entry. Any element other than frozen, ice or fire reads the lightning time.
        /// </summary>
        private static float Left(Character c, Element e)
        {
            Mark m = Get(c, false);
            if (m == null) return 0f;
            float at;
            switch (e)
            {
                case Frozen: at = m.Frozen; break;
                case Element.Ice: at = m.Ice; break;
                case Element.Fire: at = m.Fire; break;
                default: at = m.Lightning; break;
            }
            return at - Time.time;
        }

        /// <summary>
        /// Put a mark on a target, or clear it with a duration of zero.
        /// Only fire, ice, lightning and frozen are kept; the mark is sent
        /// to every peer so that all of them read the same state.
        /// </summary>
        public static void SetMark(Character c, Element e, float duration)
        {
            if (c == null) return;
            // Dark and any other element are ignored here, so they never leave a mark.
            if (e != Element.Fire && e != Element.Ice && e != Element.Lightning && e != Frozen) return;
            // A mark with more than 60% of the new duration still left is
            // not sent again, and clearing a mark that is not there sends
            // nothing.
            if (duration > 0f && Left(c, e) > duration * 0.6f) return;
            if (duration <= 0f && !Has(c, e)) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(c.GetZDOID());
            pkg.Write((int)e);
            pkg.Write(duration);
            // Without the routed RPC system, the mark is applied directly on this peer only.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else
                Apply(c.GetZDOID(), e, duration);
        }

        /// <summary>
        /// Any read failure is swallowed, and the mark is dropped.
        /// </summary>
        public static void OnMark(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                Element e = (Element)pkg.ReadInt();
                float d = pkg.ReadSingle();
                Apply(id, e, d);
            }
            catch { }
        }

        private static void Apply(ZDOID id, Element e, float duration)
        {
            Mark m;
            if (!Marks.TryGetValue(id, out m)) { m = new Mark(); Marks[id] = m; }
            // A positive duration only lengthens a mark (Mathf.Max), and zero or less clears it.
            // Example: fire ends at 12 and it is now 10; a 1 s request gives 11, so the mark still
            // ends at 12.
            float until = duration > 0f ? Time.time + duration : 0f;
            switch (e)
            {
                case Element.Fire: m.Fire = duration > 0f ? Mathf.Max(m.Fire, until) : 0f; break;
                case Element.Ice: m.Ice = duration > 0f ? Mathf.Max(m.Ice, until) : 0f; break;
                case Element.Lightning: m.Lightning = duration > 0f ? Mathf.Max(m.Lightning, until) : 0f; break;
                case Frozen: m.Frozen = duration > 0f ? Mathf.Max(m.Frozen, until) : 0f; break;
            }
            // At most every 20 seconds, and only when a mark is applied, entries whose marks have
            // all lapsed are removed. This keeps Marks from holding every character ever hit.
            if (Time.time > _nextSweep)
            {
                _nextSweep = Time.time + 20f;
                List<ZDOID> stale = new List<ZDOID>();
                float now = Time.time;
                foreach (KeyValuePair<ZDOID, Mark> kv in Marks)
                    if (kv.Value.Fire < now && kv.Value.Ice < now
                        && kv.Value.Lightning < now && kv.Value.Frozen < now)
                        stale.Add(kv.Key);
                foreach (ZDOID k in stale) Marks.Remove(k);
            }
        }

        /// <summary>
        /// Returns true with soaked set when the target is in water. Otherwise it returns true only
        /// if EnvMan reports wet weather and the target's height is below 3000. An exception from
        /// either query counts as dry.
        /// </summary>
        private static bool Wet(Character t, out bool soaked)
        {
            soaked = false;
            try { if (t.InWater()) { soaked = true; return true; } }
            catch { }
            bool wet = false;
            try { wet = EnvMan.IsWet(); } catch { }
            return wet && (t.transform.position.y < 3000f);
        }

        // ---------------- meeting two elements ----------------

        /// <summary>
        /// Read the mark, multiply the damage and light it up. Called per
        /// target just before the hit lands; what it returns is applied to
        /// this hit only.
        /// </summary>
        public static float Before(CastContext c, Character t, float amount, DmgType type)
        {
            Element? e = ElementOf(type);
            // Non-elemental hits and missing or dead targets get a multiplier of 1 and no mark.
            if (e == null || t == null || t.IsDead()) return 1f;
            float mult = 1f;
            string name = null;
            float last;
            // Within 1.5 s of a reaction on this target, no new reaction fires. The element's mark
            // is still laid, with name null, and the multiplier stays 1. Example: a shatter at
            // 10.0 followed by fire at 11.0 only marks fire.
            if (LastReaction.TryGetValue(t.GetZDOID(), out last) && Time.time - last <= 1.5f)
            {
                MarkAfter(t, e.Value, null);
                return 1f;
            }
            switch (e.Value)
            {
                case Element.Fire:
                    // Frozen is checked before plain ice. Shattering a frozen target doubles the
                    // damage, clears both frozen and ice, and sends a thaw effect. Shattering
                    // plain ice gives 1.3 and clears only the ice mark.
                    if (Has(t, Frozen))
                    {
                        mult = 2f; name = "Раскол";
                        SetMark(t, Frozen, 0f); SetMark(t, Element.Ice, 0f);
                        Net.Effect(t, EffectType.Thaw, 0f, 0f);
                    }
                    else if (Has(t, Element.Ice))
                    {
                        mult = 1.3f; name = "Раскол";
                        SetMark(t, Element.Ice, 0f);
                    }
                    break;
                case Element.Ice:
                    if (Has(t, Element.Fire))
                    {
                        // Steam consumes the burn mark and asks the target's owner, through
                        // Net.Effect, to apply a douse effect.
                        mult = 1.4f; name = "Пар";
                        SetMark(t, Element.Fire, 0f);
                        Net.Effect(t, EffectType.Douse, 0f, 0f);
                    }
                    break;
                case Element.Lightning:
                    if (Has(t, Element.Fire))
                    {
                        // Overload leaves this hit's multiplier at 1. Instead it deals half the
                        // amount as fire to every other enemy of the caster within 3.5 of the
                        // target's centre, scaled by each one's fire multiplier.
                        name = "Перегрузка";
                        SetMark(t, Element.Fire, 0f);
                        Vector3 p = t.GetCenterPoint();
                        foreach (Character o in Combat.InRadius(p, 3.5f, x => Combat.IsEnemy(x, c.P)))
                        {
                            if (o == t) continue;
                            Combat.Damage(c.P, o, amount * 0.5f * Combat.ElementMult(o, DmgType.Fire),
                                          DmgType.Fire, Combat.DirFrom(p, o),
                                          60f, 1f);
                        }
                    }
                    else
                    {
                        bool soaked;
                        // Without a burn, a target in wet weather takes 1.2x and one standing in
                        // water takes 1.5x. A dry target gets no reaction, only a lightning mark.
                        if (Wet(t, out soaked))
                        {
                            mult = soaked ? 1.5f : 1.2f;
                            name = "Электрошок";
                        }
                    }
                    break;
                case Element.Dark:
                    if (Has(t, Element.Lightning))
                    {
                        mult = 1.4f; name = "Порча";
                        SetMark(t, Element.Lightning, 0f);
                    }
                    break;
            }
            if (name != null)
            {
                // Bosses take at most 1.5x, so shattering a frozen boss gives 1.5 rather than 2.
                if (t.IsBoss()) mult = Mathf.Min(mult, 1.5f);
                LastReaction[t.GetZDOID()] = Time.time;
                // Past 128 entries the whole map is cleared, which also drops pause times that are
                // still running.
                if (LastReaction.Count > 128) LastReaction.Clear();
                Show(c, t, e.Value, name);
            }
            MarkAfter(t, e.Value, name);
            return mult;
        }

        /// <summary>
        /// The element used leaves its own mark unless that mark was the one just consumed. Fire
        /// marks for 5 s unless it shattered, ice marks for 4 s unless it made steam, and lightning
        /// marks for 4 s only when no reaction fired. Dark is ignored by SetMark.
        /// </summary>
        private static void MarkAfter(Character t, Element el, string name)
        {
            if (el == Element.Fire && name != "Раскол") SetMark(t, Element.Fire, 5f);
            else if (el == Element.Ice && name != "Пар") SetMark(t, Element.Ice, 4f);
            else if (el == Element.Lightning && name == null) SetMark(t, Element.Lightning, 4f);
        }

        /// <summary>
        /// Returns the stored name unchanged unless English is selected, in which case each
        /// reaction maps to its English label.
        /// </summary>
        private static string Label(string name)
        {
            if (!Lang.IsEn) return name;
            switch (name)
            {
                case "Раскол": return "Shatter";
                case "Пар": return "Steam";
                case "Перегрузка": return "Overload";
                case "Электрошок": return "Electrocute";
                case "Порча": return "Blight";
            }
            return name;
        }

        private static void Show(CastContext c, Character t, Element el, string name)
        {
            Vector3 at = t.GetCenterPoint();
            try
            {
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Weak,
                                                 at + Vector3.up * 1.2f, Label(name) + "!", true);
            }
            catch { }
            string sid;
            // A reaction without a table entry, or whose spell is not defined, borrows the visuals
            // of the spell being cast.
            if (!ReactionSpell.TryGetValue(name, out sid) || SpellDefs.Get(sid) == null) sid = c.D.Id;
            // The overload burst is drawn larger than the others, 7 against 4.
            Net.Fx(FxType.Burst, sid, at, Vector3.zero,
                   name == "Перегрузка" ? 7f : 4f, 0.5f, 0f, null, 0, null);
            // The explanatory message is shown only once, guarded by the galdr_react key.
            if (!Progression.Seen("galdr_react"))
            {
                Progression.Hugin("galdr_react", Lang.T("Сплетение стихий", "Elements together"),
                    Lang.T("Стихии сплелись воедино. Огонь раскалывает замёрзших, лёд гасит горящих паром, молния взрывает горящих и сильнее бьёт промокших, а тьма порчей добивает тех, кто под током. Так сплетаются и заклинания ваших спутников.", "The elements have woven together. Fire shatters the frozen, ice quenches the burning with steam, lightning overloads the burning and strikes the wet harder, and darkness blights those charged with lightning. Your companions' spells weave together the same way."));
            }
        }
    }
}
