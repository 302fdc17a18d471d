/*
 * Keeps a table of elemental marks per character, each with an expiry time, and turns a hit of one
 * element on another element's mark into a reaction that multiplies the damage. Marks are written
 * through the routed Galdr_Mark message, broadcast so that each receiving peer updates its own
 * table; SetMark calls Apply directly when no RPC instance exists. Before runs for each hit ahead
 * of the damage. It honours a 1.5 s cooldown per target, picks a reaction, consumes the mark and
 * then leaves the hit's own mark. When the consumed mark belonged to another player, Combo shows
 * the message here, sends it to that player and pays knowledge once per target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

public static class Reactions
{
    // A stronger ice mark: fire on it shatters for double damage.
    public const Element Frozen = (Element)9;

    /// <summary>
    /// Each float is the Time.time at which that mark expires, with 0 meaning cleared. Each By
    /// field holds the routed sender id of whoever last laid that mark, or 0 when it was applied
    /// directly.
    /// </summary>
    private class Mark
    {
        public float Fire, Ice, Lightning, Frozen;
        public long FireBy, IceBy, LightningBy, FrozenBy;
    }

    private static float _nextSweep;

    public const string Rpc = "Galdr_Mark";
    public const string RpcCombo = "Galdr_Combo";

    /// <summary>
    /// Only fire, frost, lightning and spirit damage take part. Any other type maps to null, and
    /// Before returns 1 for it.
    /// </summary>
    private static Element? ElementOf(DmgType t) => t switch
    {
        DmgType.Fire => Element.Fire,
        DmgType.Frost => Element.Ice,
        DmgType.Lightning => Element.Lightning,
        DmgType.Spirit => Element.Dark,
        _ => null
    };

    /// <summary>
    /// Keyed by ZDOID. Apply creates entries and its sweep removes them.
    /// </summary>
    private static readonly Dictionary<ZDOID, Mark> Marks = new();

    private static Mark Get(Character c, bool create)
    {
        if (c == null) return null;
        var id = c.GetZDOID();
        if (Marks.TryGetValue(id, out var m)) return m;
        if (!create) return null;
        m = new Mark();
        Marks[id] = m;
        return m;
    }

    public static bool Burning(Character c) => Has(c, Element.Fire);
    /// <summary>
    /// Chilled counts both plain ice and the stronger frozen mark.
    /// </summary>
    public static bool Chilled(Character c) => Has(c, Element.Ice) || Has(c, Frozen);

    /// <summary>
    /// A mark is active while its expiry is ahead of Time.time; a character with no entry has none.
    /// </summary>
    private static bool Has(Character c, Element e)
    {
        var m = Get(c, false);
        if (m == null) return false;
        float t = Time.time;
        return e switch
        {
            Element.Fire => m.Fire > t,
            Element.Ice => m.Ice > t,
            Element.Lightning => m.Lightning > t,
            Frozen => m.Frozen > t,
            _ => false
        };
    }

    /// <summary>
    /// Seconds until expiry, negative once past. Any element outside the first three reads the
    /// Frozen time.
    /// </summary>
    private static float Left(Character c, Element e)
    {
        var m = Get(c, false);
        if (m == null) return 0;
        float t = e switch
        {
            Element.Fire => m.Fire,
            Element.Ice => m.Ice,
            Element.Lightning => m.Lightning,
            _ => m.Frozen
        };
        return t - Time.time;
    }

    /// <summary>
    /// Example: a 5 s fire mark with 3.5 s left is not resent, since 3.5 &gt; 3. With 2.5 s left it
    /// is resent, and Apply keeps the later expiry. A duration of 0 or less clears the mark, but is
    /// sent only while the mark is active.
    /// </summary>
    public static void SetMark(Character c, Element e, float duration)
    {
        if (c == null || e != Element.Fire && e != Element.Ice && e != Element.Lightning && e != Frozen) return;
        // A mark that is still mostly there is not worth another message.
        if (duration > 0 && Left(c, e) > duration * 0.6f) return;
        if (duration <= 0 && !Has(c, e)) return;
        var pkg = new ZPackage();
        pkg.Write(c.GetZDOID());
        pkg.Write((int)e);
        pkg.Write(duration);
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, pkg);
        else Apply(c.GetZDOID(), e, duration, 0);
    }

    // Who laid the mark a reaction is about to consume.
    private static long SetBy(Character c, Element e)
    {
        var m = Get(c, false);
        if (m == null) return 0;
        return e switch
        {
            Frozen => m.FrozenBy,
            Element.Ice => m.IceBy,
            Element.Fire => m.FireBy,
            _ => m.LightningBy
        };
    }

    /// <summary>
    /// The routed sender id becomes the mark's owner, which SetBy later reports for combos and Ally
    /// compares against player ids.
    /// </summary>
    public static void OnMark(long sender, ZPackage pkg)
    {
        try
        {
            var id = pkg.ReadZDOID();
            var e = (Element)pkg.ReadInt();
            float duration = pkg.ReadSingle();
            Apply(id, e, duration, sender);
        }
        catch { }
    }

    /// <summary>
    /// A positive duration moves the expiry to whichever time is later, so a short mark never cuts
    /// a longer one, and zero or less sets it to 0. The owner is replaced on every positive write,
    /// even when the expiry does not move.
    /// </summary>
    private static void Apply(ZDOID id, Element e, float duration, long by)
    {
        if (!Marks.TryGetValue(id, out var m)) { m = new Mark(); Marks[id] = m; }
        float until = duration > 0 ? Time.time + duration : 0;
        switch (e)
        {
            case Element.Fire: m.Fire = duration > 0 ? Mathf.Max(m.Fire, until) : 0; if (duration > 0) m.FireBy = by; break;
            case Element.Ice: m.Ice = duration > 0 ? Mathf.Max(m.Ice, until) : 0; if (duration > 0) m.IceBy = by; break;
            case Element.Lightning: m.Lightning = duration > 0 ? Mathf.Max(m.Lightning, until) : 0; if (duration > 0) m.LightningBy = by; break;
            case Frozen: m.Frozen = duration > 0 ? Mathf.Max(m.Frozen, until) : 0; if (duration > 0) m.FrozenBy = by; break;
        }
        // At most every 20 s, entries whose four expiries are all past are removed. The sweep runs
        // only from here, so the table is pruned only while marks are being set.
        if (Time.time > _nextSweep)
        {
            _nextSweep = Time.time + 20;
            var dead = new List<ZDOID>();
            float t = Time.time;
            foreach (var kv in Marks)
            {
                if (kv.Value.Fire < t && kv.Value.Ice < t && kv.Value.Lightning < t && kv.Value.Frozen < t) dead.Add(kv.Key);
            }
            foreach (var d in dead) Marks.Remove(d);
        }
    }

    // Standing in water soaks; rain only wets what is below the height of the dungeons.
    private static bool Wet(Character t, out bool soaked)
    {
        soaked = false;
        try
        {
            if (t.InWater())
            {
                soaked = true;
                return true;
            }
        }
        catch { }
        // A failing InWater or IsWet check counts as dry.
        bool raining = false;
        try { raining = EnvMan.IsWet(); }
        catch { }
        return raining && t.transform.position.y < 3000f;
    }

    // Called before the amount is applied, because a reaction turns an existing mark into a bonus on this hit.
    public static float Before(CastContext c, Character t, float amount, DmgType type)
    {
        var el = ElementOf(type);
        if (el == null || t == null || t.IsDead()) return 1f;
        // mult is the factor the caller applies to this hit; it stays 1 when nothing reacts.
        float mult = 1f;
        string reaction = null;
        long consumedBy = 0;

        // One reaction per target per moment; later hits in that time only leave their own mark.
        if (LastReaction.TryGetValue(t.GetZDOID(), out var when) && Time.time - when <= 1.5f)
        {
            // During the cooldown the hit still leaves its own mark, passed with no reaction name.
            MarkAfter(t, el.Value, null);
            return 1f;
        }

        switch (el.Value)
        {
            case Element.Fire:
                // Frozen is checked before plain ice. Fire on a frozen target doubles the hit and
                // clears both ice marks, while fire on plain ice gives 1.3.
                if (Has(t, Frozen))
                {
                    mult = 2.0f;
                    reaction = "shatter";
                    consumedBy = SetBy(t, Frozen);
                    SetMark(t, Frozen, 0);
                    SetMark(t, Element.Ice, 0);
                    Net.Effect(t, EffectType.Thaw, 0, 0);
                }
                else if (Has(t, Element.Ice))
                {
                    mult = 1.3f;
                    reaction = "shatter";
                    consumedBy = SetBy(t, Element.Ice);
                    SetMark(t, Element.Ice, 0);
                }
                break;
            case Element.Ice:
                if (Has(t, Element.Fire))
                {
                    mult = 1.4f;
                    reaction = "steam";
                    consumedBy = SetBy(t, Element.Fire);
                    SetMark(t, Element.Fire, 0);
                    Net.Effect(t, EffectType.Douse, 0, 0);
                }
                break;
            case Element.Lightning:
                if (Has(t, Element.Fire))
                {
                    // Overload leaves the target's multiplier at 1. Instead, each other enemy of
                    // the caster within 3.5 m takes half of amount, scaled by its own fire
                    // multiplier.
                    reaction = "overload";
                    consumedBy = SetBy(t, Element.Fire);
                    SetMark(t, Element.Fire, 0);
                    var pos = t.GetCenterPoint();
                    // Only the caster's enemies around the target take the spread fire damage.
                    foreach (var other in Combat.InRadius(pos, 3.5f, x => Combat.IsEnemy(x, c.P)))
                    {
                        if (other == t) continue;
                        Combat.Damage(c.P, other, amount * 0.5f * Combat.ElementMult(other, DmgType.Fire),
                            DmgType.Fire, Combat.DirFrom(pos, other), 60f);
                    }
                }
                else if (Wet(t, out var soaked))
                {
                    // Example: a target standing in water takes 1.5 times the damage, and a target
                    // out in the rain takes 1.2 times.
                    mult = soaked ? 1.5f : 1.2f;
                    reaction = "electrocute";
                }
                break;
            case Element.Dark:
                if (Has(t, Element.Lightning))
                {
                    mult = 1.4f;
                    reaction = "blight";
                    consumedBy = SetBy(t, Element.Lightning);
                    SetMark(t, Element.Lightning, 0);
                }
                break;
        }
        // Example: a frozen boss hit by fire gets 1.5 rather than 2; every other multiplier is
        // already at or below that cap.
        if (reaction != null)
        {
            // Bosses take at most half again.
            if (t.IsBoss()) mult = Mathf.Min(mult, 1.5f);
            // The cooldown is stamped per target. Once the table passes 128 entries it is emptied,
            // which also ends every target's cooldown.
            LastReaction[t.GetZDOID()] = Time.time;
            if (LastReaction.Count > 128) LastReaction.Clear();
            Show(c, t, reaction);
            // A reaction that consumed another player's mark is a combo with them.
            string ally = Ally(consumedBy);
            if (ally != null) Combo(t, reaction, consumedBy, ally);
            if (c.P != null && c.P == Player.m_localPlayer) Stats.OnReaction(reaction, ally != null);
        }
        MarkAfter(t, el.Value, reaction);
        return mult;
    }

    // Leaves this hit's own mark, unless the reaction just used it up.
    private static void MarkAfter(Character t, Element el, string name)
    {
        // Fire leaves a 5 s mark and ice a 4 s mark, unless that hit just shattered or steamed.
        // Lightning leaves a 4 s mark only when no reaction happened, so overload and electrocute
        // leave none. Dark never leaves a mark.
        if (el == Element.Fire && name != "shatter") SetMark(t, Element.Fire, 5);
        else if (el == Element.Ice && name != "steam") SetMark(t, Element.Ice, 4);
        else if (el == Element.Lightning && name == null) SetMark(t, Element.Lightning, 4);
    }

    private static string Label(string name) => Lang.T("reaction." + name);

    // Targets whose combo has already paid knowledge.
    private static readonly HashSet<ZDOID> ComboPaid = new();

    // The name of the other player who laid a mark; null for nobody or ourselves.
    private static string Ally(long by)
    {
        try
        {
            // The owner id is matched against each listed player's UserID; unknown ids return
            // null.
            if (by == 0 || ZNet.instance == null || by == ZNet.GetUID()) return null;
            foreach (var p in ZNet.instance.GetPlayerList())
                if (p.m_characterID.UserID == by) return p.m_name;
        }
        catch { }
        return null;
    }

    // Shown here and sent to the ally whose mark was consumed.
    private static void Combo(Character t, string name, long by, string ally)
    {
        var local = Player.m_localPlayer;
        ComboLocal(t.GetZDOID(), name, ally);
        try
        {
            var pkg = new ZPackage();
            pkg.Write(t.GetZDOID());
            pkg.Write(name);
            pkg.Write(local != null ? local.GetPlayerName() : "");
            // The message is routed to the ally's id alone, carrying our name, so that player sees
            // the combo with us as the partner.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(by, RpcCombo, pkg);
        }
        catch { }
    }

    public static void OnCombo(long sender, ZPackage pkg)
    {
        try
        {
            var t = pkg.ReadZDOID();
            var name = pkg.ReadString();
            var ally = pkg.ReadString();
            // A reaction name we have no text for is ignored.
            if (!Lang.Has("reaction." + name)) return;
            ComboLocal(t, name, ally);
        }
        catch { }
    }

    /// <summary>
    /// A negative ComboKnowledge setting is raised to 0 before paying. The paid set is cleared once
    /// it holds more than 256 targets, after which an earlier target can pay again.
    /// </summary>
    private static void ComboLocal(ZDOID target, string name, string ally)
    {
        MagicController.Msg(Lang.F("combo.with", new object[] { Label(name), ally }));
        Chronicle.Combo();
        // Knowledge is paid once per target.
        if (ComboPaid.Count > 256) ComboPaid.Clear();
        if (ComboPaid.Add(target)) Rewards.Add(Mathf.Max(0f, GaldrConfig.ComboKnowledge.Value), Lang.T("combo.reason"), "combo");
        if (!Progression.Seen("galdr_combo")) Progression.Hugin("galdr_combo", Lang.T("combo.title"), Lang.T("combo.hint"));
    }

    private static readonly Dictionary<ZDOID, float> LastReaction = new();

    /// <summary>
    /// Each reaction borrows the look of a spell built from an element and a number through
    /// SpellDefs.Id.
    /// </summary>
    private static readonly Dictionary<string, string> ReactionSpell = new()
    {
        { "shatter", SpellDefs.Id(Element.Fire, 3) },
        { "steam", SpellDefs.Id(Element.Ice, 2) },
        { "overload", SpellDefs.Id(Element.Lightning, 4) },
        { "electrocute", SpellDefs.Id(Element.Lightning, 1) },
        { "blight", SpellDefs.Id(Element.Dark, 2) }
    };

    /// <summary>
    /// The text floats 1.2 units above the target's centre. Overload's burst gets 7 rather than 4
    /// as its first value.
    /// </summary>
    private static void Show(CastContext c, Character t, string name)
    {
        var pos = t.GetCenterPoint();
        try
        {
            var instance = DamageText.instance;
            if (instance != null)
                instance.ShowText(DamageText.TextType.Weak, pos + Vector3.up * 1.2f, Label(name) + "!", true);
        }
        catch { }
        // The burst borrows the look of the reaction's spell, else the cast's own.
        if (!ReactionSpell.TryGetValue(name, out var spellId) || SpellDefs.Get(spellId) == null) spellId = c.D.Id;
        Net.Fx(FxType.Burst, spellId, pos, Vector3.zero, name == "overload" ? 7f : 4f, 0.5f);
        if (!Progression.Seen("galdr_react")) Progression.Hugin("galdr_react", Lang.T("reactions.elements_together"), Lang.T("reactions.the_elements_have_woven_together"));
    }
}
