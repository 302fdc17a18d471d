/*
 * Turns the local player's wet status, the weather, the time of day and the biome into cached
 * per-element spell multipliers, a regen multiplier and readable reason lines. Every public
 * accessor calls Update first. Update rebuilds all the shared static state when the local player
 * changes or a one-second window runs out, and otherwise returns the cached values. Add compounds
 * each bonus into Mult and records a signed percent label. EnvMult clamps these values and
 * averages them for hybrids, and AfterCast uses the cached wet flag to sometimes shock the caster.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

// Environment & state system: the world and the character feed into combat.
// Wetness weakens fire and strengthens lightning; night, cold, heat, home and
// swamp each add flavour bonuses; dire states slow regen. All folded into a
// per-element spell multiplier, a regen multiplier and summary lines.
public static class Conditions
{
    public const float HeavyPenalty = 0.05f; // per other-school armor piece, up to 20% regen

    /// <summary>
    /// Hash of the status effect name, checked against the player's active effects through
    /// HaveStatusEffect.
    /// </summary>
    private static readonly int WetHash = "Wet".GetStableHashCode();
    /// <summary>
    /// Indexed by Element cast to int, for elements 0 to 4; each rebuild resets every entry to a
    /// neutral 1.
    /// </summary>
    private static readonly float[] Mult = { 1f, 1f, 1f, 1f, 1f };
    private static readonly string[] Why = new string[5];
    private static float _regenMult = 1f;
    private static bool _wet;
    private static string _regenWhy;
    private static bool _muffled;
    /// <summary>
    /// Game time when the cached values expire; _for holds the player they were built for.
    /// </summary>
    private static float _next;
    private static Player _for;

    public static bool PlayerWet { get { Update(); return _wet; } }
    public static bool Muffled { get { Update(); return _muffled; } } // a rune foe is muting spellcraft nearby

    /// <summary>
    /// Swallows exceptions, so a failing environment query counts as false instead of breaking the
    /// rebuild.
    /// </summary>
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

    private static void Update()
    {
        var p = Player.m_localPlayer;
        // A different player, including a switch to or from null, forces a rebuild even inside the
        // one-second window.
        if (p == _for && Time.time < _next) return;
        _for = p;
        _next = Time.time + 1f;
        // The reset happens before the null check, so with no local player every multiplier is 1
        // and no reasons are shown.
        for (int i = 0; i < 5; i++) { Mult[i] = 1f; Why[i] = null; }
        _wet = false;
        _regenMult = 1f;
        _regenWhy = null;
        if (p == null) return;

        var sem = p.GetSEMan();
        _wet = sem != null && sem.HaveStatusEffect(WetHash);

        bool rain = SafeBool(() => EnvMan.IsWet());
        bool night = SafeBool(() => EnvMan.IsNight());
        bool day = SafeBool(() => EnvMan.IsDaylight());
        string env = "";
        // Falls back to an empty name, so the storm checks below are simply false when no
        // environment is available.
        try { var cur = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null; if (cur != null) env = (cur.m_name ?? "").ToLowerInvariant(); } catch { }
        bool stormy = env.Contains("thunder") || env.Contains("storm");
        var biome = Heightmap.Biome.None;
        try { biome = p.GetCurrentBiome(); } catch { }

        var reasons = new List<string>[5];
        for (int i = 0; i < 5; i++) reasons[i] = new List<string>();
        // An equipped fire focus deepens the wet penalty from 25% to 40%.
        float fwet = Foci.Equipped(Element.Fire) ? 0.4f : 0.25f;
        if (_wet || rain) Add((int)Element.Fire, -fwet, _wet ? Lang.T("conditions.wet") : Lang.T("conditions.rain"), reasons);
        if (biome == Heightmap.Biome.AshLands) Add((int)Element.Fire, +0.2f, Lang.T("conditions.ashlands"), reasons);
        // A storm takes precedence; plain rain gives lightning only +10%, and only when there is
        // no storm.
        if (stormy) Add((int)Element.Lightning, +0.25f, Lang.T("conditions.thunderstorm"), reasons);
        else if (rain) Add((int)Element.Lightning, +0.1f, Lang.T("conditions.rain"), reasons);
        // Bonuses multiply: a mountain at night gives ice 1.2 × 1.1 = 1.32, which EnvOf clamps to
        // 1.25.
        if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) Add((int)Element.Ice, +0.2f, Lang.T("conditions.cold_land"), reasons);
        if (biome == Heightmap.Biome.AshLands) Add((int)Element.Ice, -0.3f, Lang.T("conditions.heat"), reasons);
        if (night) Add((int)Element.Ice, +0.1f, Lang.T("conditions.night"), reasons);
        if (night) Add((int)Element.Dark, +0.2f, Lang.T("conditions.night"), reasons);
        else if (day) Add((int)Element.Dark, -0.1f, Lang.T("conditions.day"), reasons);
        if (biome == Heightmap.Biome.Swamp) Add((int)Element.Dark, +0.1f, Lang.T("conditions.swamp"), reasons);
        if (day) Add((int)Element.Life, +0.1f, Lang.T("conditions.day"), reasons);
        else if (night) Add((int)Element.Life, -0.1f, Lang.T("conditions.night"), reasons);
        if (biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest) Add((int)Element.Life, +0.1f, Lang.T("conditions.home_woods"), reasons);

        for (int i = 0; i < 5; i++) if (reasons[i].Count > 0) Why[i] = string.Join(", ", reasons[i].ToArray());

        // Regen: foreign heavy armor and focus penalties, floored at 30%;
        // a nearby rune foe cuts what is left down to a fifth.
        _muffled = RuneFoe.MufflerNear(p.transform.position);
        int heavy = ArmorSets.HeavyForeign(p);
        float ph = Mathf.Min(0.2f, heavy * HeavyPenalty);
        float pf = Foci.RegenPenalty();
        // The 30% floor applies before the muffle factor. Two heavy pieces (ph 0.1) and pf 0.5
        // give 0.45, and a muffler cuts that to 0.09.
        _regenMult = Mathf.Max(0.3f, (1f - ph) * (1f - pf))  * (_muffled ? 0.2f : 1f);
        var rw = new List<string>();
        if (heavy > 0) rw.Add(Lang.F("conditions.heavy_n", Mathf.RoundToInt(ph * 100f)));
        if (pf > 0f) rw.Add(Lang.F("conditions.focus_n", Mathf.RoundToInt(pf * 100f)));
        if (_muffled) rw.Add(Lang.T("conditions.silencer_nearby_80"));
        if (rw.Count > 0) _regenWhy = string.Join(", ", rw.ToArray());
    }

    private static void Add(int e, float v, string why, List<string>[] w)
    {
        Mult[e] *= 1f + v;
        // The label uses a Unicode minus sign; v = -0.25 with the wet label becomes that label
        // followed by −25%.
        w[e].Add(why + " " + (v >= 0 ? "+" : "−") + Mathf.RoundToInt(Mathf.Abs(v) * 100) + "%");
    }

    private static float EnvOf(Element e)
    {
        // Elements indexed 5 or higher have no condition entries and stay neutral.
        if ((int)e >= 5) return 1f;
        // Wet fire with a focus in the Ashlands gives 0.6 × 1.2 = 0.72, which is inside the 0.7 to
        // 1.25 range.
        return Mathf.Clamp(Mult[(int)e], 0.7f, 1.25f);
    }

    // Applied to spell damage/block at cast time; hybrid = average of parents.
    // A muffled witch's power dims by 30%.
    public static float EnvMult(SpellDef d)
    {
        Update();
        if (d == null) return 1f;
        float muff = _muffled ? 0.7f : 1f;
        // Fire at 0.75 and lightning at 1.25 average to 1.0; a muffler then drops this to 0.7.
        if (d.IsHybrid) return (EnvOf(d.HybA) + EnvOf(d.HybB)) * 0.5f * muff;
        return EnvOf(d.Element) * muff;
    }

    public static float RegenMult(Player p)
    {
        // Returns the value cached for the local player.
        Update();
        return _regenMult;
    }

    public static string Summary(SpellDef d)
    {
        Update();
        if (d == null) return null;
        var parts = new List<string>();
        if (d.IsHybrid)
        {
            if (Why[(int)d.HybA] != null) parts.Add(Why[(int)d.HybA]);
            if (Why[(int)d.HybB] != null) parts.Add(Why[(int)d.HybB]);
        }
        else if ((int)d.Element < 5 && Why[(int)d.Element] != null) parts.Add(Why[(int)d.Element]);
        if (_muffled) parts.Add(Lang.T("conditions.silencer_nearby_30"));
        var foci = Foci.Summary(d);
        if (foci != null) parts.Add(foci);
        // Joins reasons with semicolons; returns null when nothing applies.
        return parts.Count > 0 ? string.Join("; ", parts.ToArray()) : null;
    }

    public static string RegenSummary()
    {
        Update();
        return _regenWhy;
    }

    // Wetness punishes you as a witch: a lightning spell above tier 0 cast
    // while wet may crackle back on the caster.
    public static void AfterCast(Player p, SpellDef d)
    {
        // Reading PlayerWet also refreshes the cache.
        if (p == null || d == null || !PlayerWet) return;
        bool lightningish = d.Element == Element.Lightning || (d.IsHybrid && (d.HybA == Element.Lightning || d.HybB == Element.Lightning));
        // Passes only when the random roll is at most 0.35, about a 35% chance per qualifying
        // cast.
        if (!lightningish || d.Tier == 0 || UnityEngine.Random.value > 0.35f) return;
        try
        {
            var hit = new HitData();
            // 3% of max health with a minimum of 2: 100 health deals 3, 50 health deals 2.
            hit.m_damage.m_lightning = Mathf.Max(2f, p.GetMaxHealth() * 0.03f);
            hit.m_point = p.GetCenterPoint();
            hit.m_dir = Vector3.up;
            p.Damage(hit);
            Stats.OnSelfHurt("wet");
            // The warning shows at most once every 30 seconds.
            if (Time.time > _wetMsgAt) { _wetMsgAt = Time.time + 30f; MagicController.Msg(Lang.T("conditions.you_are_wet_and_the")); }
        }
        catch { }
    }

    /// <summary>
    /// Starts at 0, so the first shock always shows the message.
    /// </summary>
    private static float _wetMsgAt;
}
