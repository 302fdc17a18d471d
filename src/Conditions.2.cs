/*
 * Works out how the current weather, biome and time of day scale each of five spell slots, plus a
 * focus regeneration multiplier and the HUD text explaining both. Update() recomputes everything
 * into shared static arrays and fields at most once per second, or at once when the local player
 * changes. Every public accessor calls it first, so callers always read fresh-enough cached
 * values. AfterCast adds a random lightning backlash for wet casters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Мир и состояние как условия ЗАКЛИНАНИЙ: сырой = дождь, грозовой = молнии,
    // холодный мир — лёд, Пепельные земли — огонь, ночь — магия тьмы.
    // Символы рун не меняются — только мощность каста. Плюс регенерация фокуса.
    public static class Conditions
    {
        /// <summary>
        /// Resolved once so each refresh checks the wet status effect by hash.
        /// </summary>
        static readonly int WetHash = "Wet".GetStableHashCode();
        static float _next;
        static Player _for;
        /// <summary>
        /// Per-slot product of all applicable modifiers, reset to 1 on every refresh.
        /// </summary>
        static readonly float[] Mult = { 1f, 1f, 1f, 1f, 1f };
        static readonly string[] Why = new string[5];
        static bool _wet;
        public static bool PlayerWet { get { Update(); return _wet; } }
        static float _regenMult = 1f;
        static string _regenWhy;
        // Тяжёлая броня (чужая дисциплина) душит свет Галдра
        public const float HeavyPenalty = 0.05f; // −5% регенерации за каждый тяжёлый элемент чужого сета
        // Гаашан тихого Хель: лишает рун ведения — каст слабее, фокус не восстанавливается
        static bool _muffled;
        public static bool Muffled { get { Update(); return _muffled; } }
        static float _wetMsgAt;

        /// <summary>
        /// Any exception from the environment queries counts as false, so a failing query drops
        /// that modifier instead of aborting the refresh.
        /// </summary>
        static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

        static void Update()
        {
            var pl = Player.m_localPlayer;
            // A one-second cache keyed by player; switching player bypasses the timer.
            if (pl == _for && Time.time < _next) return;
            _for = pl; _next = Time.time + 1f;
            // Reset happens before the null check, so with no local player every value stays
            // neutral.
            for (int i = 0; i < 5; i++) { Mult[i] = 1f; Why[i] = null; }
            _wet = false; _regenMult = 1f; _regenWhy = null;
            if (pl == null) return;
            var se = pl.GetSEMan();
            _wet = se != null && se.HaveStatusEffect(WetHash);
            bool rain = SafeBool(() => EnvMan.IsWet());
            bool night = SafeBool(() => EnvMan.IsNight());
            bool day = SafeBool(() => EnvMan.IsDaylight());
            string envName = "";
            // With no environment the name stays empty, so the thunder match below is false.
            try { var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null; if (env != null) envName = (env.m_name ?? "").ToLowerInvariant(); } catch { }
            // богатый набор погод (PlentyP и любые аддоны): match по имени
            bool thunder = envName.Contains("thunder") || envName.Contains("storm");
            var biome = Heightmap.Biome.None;
            try { biome = pl.GetCurrentBiome(); } catch { }
            var parts = new List<string>[5];
            for (int i = 0; i < 5; i++) parts[i] = new List<string>();
            // The rain penalty for slot 0 is 40% when a Fire focus is equipped, otherwise 25%.
            float wetMul = Foci.Equipped(Element.Fire) ? 0.4f : 0.25f;
            if (_wet || rain) Add(0, -wetMul, _wet ? Lang.T("сырость", "wet") : Lang.T("дождь", "rain"), parts); // дождь/сырость: огонь слабее, фокус копится медленнее
            if (biome == Heightmap.Biome.AshLands) Add(0, +0.2f, Lang.T("Пепельные земли", "Ashlands"), parts);
            if (thunder) Add(1, +0.25f, Lang.T("гроза", "thunderstorm"), parts);
            else if (rain) Add(1, +0.10f, Lang.T("дождь", "rain"), parts);
            // Modifiers on one slot multiply: mountain at night gives 1.2 × 1.1 = 1.32, which
            // EnvOf later clamps to 1.25.
            if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) Add(2, +0.2f, Lang.T("холодный край", "cold land"), parts);
            if (biome == Heightmap.Biome.AshLands) Add(2, -0.30f, Lang.T("жара", "heat"), parts); // лёд в жару — слабее
            if (night) Add(2, +0.10f, Lang.T("ночь", "night"), parts);
            if (night) Add(3, +0.2f, Lang.T("ночь", "night"), parts);
            else if (day) Add(3, -0.1f, Lang.T("день", "day"), parts);
            if (biome == Heightmap.Biome.Swamp) Add(3, +0.10f, Lang.T("болото", "swamp"), parts); // тьма Хель
            if (day) Add(4, +0.10f, Lang.T("день", "day"), parts);
            else if (night) Add(4, -0.1f, Lang.T("ночь", "night"), parts);
            if (biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Meadows) Add(4, +0.10f, Lang.T("родной лес", "home woods"), parts); // свет Бреги
            // A slot with no reasons keeps a null entry, which Summary skips.
            for (int i = 0; i < 5; i++) if (parts[i].Count > 0) Why[i] = string.Join(", ", parts[i].ToArray());

            _muffled = RuneFoe.MufflerNear(pl.transform.position);
            // фокус: тяжёлая броня — туже ведение (каждый тяжёлый элемент чужой дисциплины)
            int heavyN = ArmorSets.HeavyForeign(pl);
            // The armour penalty is capped at 20%, so five or more heavy pieces still count as
            // −20%.
            float heavyPen = Mathf.Min(0.20f, heavyN * HeavyPenalty);
            float focusPen = Foci.RegenPenalty();
            // The 0.3 floor applies before the muffler factor. For example, heavy 0.15 with focus
            // 0.5 gives 0.85 × 0.5 = 0.425. Muffled, that becomes 0.085, and the lowest muffled
            // result is 0.06.
            _regenMult = Mathf.Max(0.3f, (1f - heavyPen) * (1f - focusPen)) * (_muffled ? 0.2f : 1f);
            var rp = new List<string>();
            if (heavyN > 0) rp.Add(Lang.T("тяжёлая броня −", "heavy armor −") + Mathf.RoundToInt(heavyPen * 100f) + "%");
            if (focusPen > 0f) rp.Add(Lang.T("фокус −", "focus −") + Mathf.RoundToInt(focusPen * 100f) + "%");
            if (_muffled) rp.Add(Lang.T("глушитель рядом −80%", "silencer nearby −80%"));
            if (rp.Count > 0) _regenWhy = string.Join(", ", rp.ToArray());
        }

        static void Add(int e, float v, string why, List<string>[] p)
        {
            // Each call compounds on the slot instead of adding, for example Ashlands rain on slot
            // 0 without a Fire focus gives 0.75 × 1.2 = 0.9.
            Mult[e] *= 1f + v;
            // Builds a label such as "heat −30%" from the signed fraction.
            p[e].Add(why + " " + (v >= 0 ? "+" : "−") + Mathf.RoundToInt(Mathf.Abs(v) * 100f) + "%");
        }

        /// <summary>
        /// Indices of 5 and above are neutral, and the rest are held to 0.7..1.25.
        /// </summary>
        static float EnvOf(Element e) { return (int)e >= 5 ? 1f : Mathf.Clamp(Mult[(int)e], 0.7f, 1.25f); }

        // мощность каста в текущих условиях (форма и заряд — MagicController)
        public static float EnvMult(SpellDef d)
        {
            Update(); if (d == null) return 1f;
            float mul = _muffled ? 0.7f : 1f; // Глушитель Муспельсхейма
            // A hybrid spell averages both slots, for example 1.25 and 0.7 give 0.975, then takes
            // the 0.7 muffler factor.
            if (d.IsHybrid) return (EnvOf(d.HybA) + EnvOf(d.HybB)) * 0.5f * mul;
            return EnvOf(d.Element) * mul;
        }

        public static float RegenMult(Player p) { Update(); return _regenMult; }

        // сводки состояния для HUD
        public static string Summary(SpellDef d)
        {
            // The parts are joined with "; ", and null comes back when no slot reason, muffler or
            // focus note applies.
            Update(); if (d == null) return null;
            var p = new List<string>();
            if (d.IsHybrid) { if (Why[(int)d.HybA] != null) p.Add(Why[(int)d.HybA]); if (Why[(int)d.HybB] != null) p.Add(Why[(int)d.HybB]); }
            else if ((int)d.Element < 5 && Why[(int)d.Element] != null) p.Add(Why[(int)d.Element]);
            if (_muffled) p.Add(Lang.T("глушитель рядом −30%", "silencer nearby −30%"));
            string fs = Foci.Summary(d);
            if (fs != null) p.Add(fs);
            return p.Count > 0 ? string.Join("; ", p.ToArray()) : null;
        }
        public static string RegenSummary() { Update(); return _regenWhy; }

        // ОПАСНЫЕ МАГИИ РЯДОМ С ВОДОЙ: мокрый и молния бьёт в него самого
        public static void AfterCast(Player p, SpellDef d)
        {
            // PlayerWet refreshes the cache itself, so a dry player returns here before any roll.
            if (p == null || d == null || !PlayerWet) return;
            bool lightning = d.Element == Element.Lightning ||
                (d.IsHybrid && (d.HybA == Element.Lightning || d.HybB == Element.Lightning));
            // Backlash needs a lightning component, a nonzero tier and a roll at or below 0.35,
            // which is about a 35% chance.
            if (!lightning || d.Tier == 0 || UnityEngine.Random.value > 0.35f) return;
            try
            {
                // The damage is 3% of max health with a floor of 2, so 200 max health gives 6.
                var hit = new HitData { m_damage = { m_lightning = Mathf.Max(2f, p.GetMaxHealth() * 0.03f) },
                    m_point = p.GetCenterPoint(), m_dir = Vector3.up };
                p.Damage(hit);
                // The message is throttled to once per 30 seconds, although the damage is applied
                // on every roll that hits.
                if (Time.time > _wetMsgAt) { _wetMsgAt = Time.time + 30f; MagicController.Msg(Lang.T("Вы промокли, и молния ударила по вам самим", "You are wet, and the lightning struck you as well")); }
            }
            catch { }
        }
    }
}
