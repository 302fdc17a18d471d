/*
 * Builds and serves the static table of spell definitions. Init fills All and the ById index once,
 * through Add and AddHybrid, and Get then looks entries up by string id or by element and tier.
 * Each element has five tiers plus a tier-0 blessing, and five tier-6 hybrids each pair an element
 * with its next neighbour on Ring. Every mana cost is scaled by ManaScale and rounded when its
 * entry is made. The element helpers map an Element to a localized name and blurb, a world color
 * and a muted UI color, with a fallback for anything outside the five listed elements.
 */
namespace Galdr
{
    using System.Collections.Generic;
    using UnityEngine;

    public static class SpellDefs
    {
        /// <summary>
        /// Multiplier applied to every listed mana value at registration, so the table in InitDefs
        /// holds unscaled costs.
        /// </summary>
        const float ManaScale = 1.25f;

        public static string ElementName(Element e)
        {
            switch (e)
            {
                case Element.Fire: return Lang.T("spelldefs.fire");
                case Element.Lightning: return Lang.T("spelldefs.lightning");
                case Element.Ice: return Lang.T("spelldefs.ice");
                case Element.Dark: return Lang.T("spelldefs.dark");
                case Element.Life: return Lang.T("spelldefs.life");
                // Any value other than the five named elements, Element.Hybrid included, reads as
                // the hybrid name.
                default: return Lang.T("spelldefs.hybrid");
            }
        }
        public static string ElementBlurb(Element e)
        {
            switch (e)
            {
                case Element.Fire: return Lang.T("spelldefs.burns_blasts_scatters");
                case Element.Lightning: return Lang.T("spelldefs.fast_from_afar_never_misses");
                case Element.Ice: return Lang.T("spelldefs.holds_the_enemy_in_place");
                case Element.Dark: return Lang.T("spelldefs.curses_blood_and_the_dead");
                case Element.Life: return Lang.T("spelldefs.heals_and_guards_your_own");
                default: return "";
            }
        }
        public static Color ElementColor(Element e)
        {
            switch (e)
            {
                case Element.Fire: return new Color(1.00f, 0.45f, 0.15f);
                case Element.Lightning: return new Color(1.00f, 0.90f, 0.35f);
                case Element.Ice: return new Color(0.45f, 0.80f, 1.00f);
                case Element.Dark: return new Color(0.60f, 0.35f, 0.95f);
                case Element.Life: return new Color(0.45f, 0.95f, 0.45f);
                default: return Color.white;
            }
        }
        // Muted tones for the UI.
        public static Color UiColor(Element e)
        {
            switch (e)
            {
                case Element.Fire: return new Color(0.93f, 0.52f, 0.24f);
                case Element.Lightning: return new Color(0.94f, 0.83f, 0.50f);
                case Element.Ice: return new Color(0.64f, 0.81f, 0.90f);
                case Element.Dark: return new Color(0.68f, 0.55f, 0.80f);
                case Element.Life: return new Color(0.63f, 0.79f, 0.45f);
                default: return new Color(0.93f, 0.89f, 0.80f);
            }
        }
        /// <summary>
        /// A hybrid's UI tone is the halfway blend of its two elements' tones, so h_0 mixes the
        /// Fire and Lightning tones; other spells use their own element's tone.
        /// </summary>
        public static Color UiColor(SpellDef d)
        {
            return d.IsHybrid ? Color.Lerp(UiColor(d.HybA), UiColor(d.HybB), 0.5f) : UiColor(d.Element);
        }

        // Ids: "<elementIndex>_<tier>" for tiers 1-5, "h_<n>" for hybrids, and the element's bless at "<e>_0".
        public static string Id(Element e, int tier) { return ((int)e) + "_" + tier; }
        public static string HybridId(int index) { return "h_" + index; }

        public static SpellDef Get(string id)
        {
            // Returns null for a null id or one not registered, which includes any lookup made
            // before Init has run.
            SpellDef d; return id != null && ById.TryGetValue(id, out d) ? d : null;
        }
        /// <summary>
        /// Looks up by the composed id, so Get(e, 0) finds that element's blessing.
        /// </summary>
        public static SpellDef Get(Element e, int tier) { return Get(Id(e, tier)); }
        public static SpellDef Hybrid(int index) { return Get(HybridId(index)); }

        /// <summary>
        /// Registers one element spell. Mana is scaled and rounded with Mathf.Round, which sends
        /// halves to the even number: a listed 8 becomes 10, a 7 becomes 8.75 and then 9, and an 18
        /// becomes 22.5 and then 22. A repeated id replaces the ById entry but still appends to
        /// All.
        /// </summary>
        static void Add(Element e, int tier, SpellKind kind, float power, float mana, float cd)
        {
            var d = new SpellDef
            {
                Id = Id(e, tier), Element = e, Tier = tier, Kind = kind,
                Power = power, Mana = Mathf.Round(mana * ManaScale), Cooldown = cd,
            };
            All.Add(d); ById[d.Id] = d;
        }
        // Hybrids: tier 6, two neighbouring elements on the ring.
        static void AddHybrid(int index, SpellKind kind, float power, float mana, float cd)
        {
            // HybB wraps around the ring, so index 4 pairs Ring[4] (Life) with Ring[0] (Fire); the
            // index must be 0 to 4 to stay inside Ring.
            var d = new SpellDef
            {
                Id = HybridId(index), Element = Element.Hybrid, Tier = 6, Kind = kind,
                Power = power, Mana = Mathf.Round(mana * ManaScale), Cooldown = cd,
                HybridIndex = index, HybA = Ring[index], HybB = Ring[(index + 1) % Ring.Length],
            };
            All.Add(d); ById[d.Id] = d;
        }

        /// <summary>
        /// The order here defines which elements are neighbours; reordering it changes the pair
        /// each hybrid index covers and makes the notes beside the AddHybrid calls stale.
        /// </summary>
        public static readonly Element[] Ring = { Element.Fire, Element.Lightning, Element.Ice, Element.Dark, Element.Life };
        public static readonly List<SpellDef> All = new List<SpellDef>();
        /// <summary>
        /// Index behind Get, kept in step with All by Add and AddHybrid.
        /// </summary>
        static readonly Dictionary<string, SpellDef> ById = new Dictionary<string, SpellDef>();

        public static void Init()
        {
            // Makes Init repeatable: without this check a second call would append every
            // definition to All again.
            if (All.Count > 0) return;
            InitDefs();
        }

        /// <summary>
        /// Add takes element, tier, kind, power, mana before scaling, then cooldown.
        /// </summary>
        static void InitDefs()
        {
            // Fire
            Add(Element.Fire, 1, SpellKind.FireBolt, 9, 8, 2);
            Add(Element.Fire, 2, SpellKind.Ignite, 17, 15, 6);
            Add(Element.Fire, 3, SpellKind.Explosion, 40, 30, 12);
            Add(Element.Fire, 4, SpellKind.FireWall, 15, 45, 25);
            Add(Element.Fire, 5, SpellKind.Meteor, 110, 80, 90);

            // Lightning
            Add(Element.Lightning, 1, SpellKind.Spark, 11, 7, 1.6f);
            Add(Element.Lightning, 2, SpellKind.Chain, 20, 18, 7);
            Add(Element.Lightning, 3, SpellKind.Blink, 10, 20, 10);
            Add(Element.Lightning, 4, SpellKind.ThunderNova, 40, 40, 20);
            Add(Element.Lightning, 5, SpellKind.ThorsWrath, 25, 85, 90);

            // Ice
            Add(Element.Ice, 1, SpellKind.IceShard, 13, 8, 2);
            Add(Element.Ice, 2, SpellKind.FrostCone, 20, 15, 8);
            Add(Element.Ice, 3, SpellKind.Freeze, 2.5f, 30, 15);
            Add(Element.Ice, 4, SpellKind.IceArmor, 60, 40, 30);
            Add(Element.Ice, 5, SpellKind.EternalWinter, 24, 90, 100);

            // Dark
            Add(Element.Dark, 1, SpellKind.Curse, 12, 10, 8);
            Add(Element.Dark, 2, SpellKind.Drain, 7, 22, 12);
            Add(Element.Dark, 3, SpellKind.Fear, 3, 30, 18);
            Add(Element.Dark, 4, SpellKind.SummonDraugr, 200, 50, 45);
            Add(Element.Dark, 5, SpellKind.HelGate, 3.5f, 90, 120);

            // Life
            Add(Element.Life, 1, SpellKind.Heal, 20, 10, 3);
            Add(Element.Life, 2, SpellKind.Regen, 40, 18, 10);
            Add(Element.Life, 3, SpellKind.Ward, 50, 25, 12);
            Add(Element.Life, 4, SpellKind.Cleanse, 30, 35, 20);
            Add(Element.Life, 5, SpellKind.Resurrect, 30, 90, 150);

            // Hybrids: two elements at once.
            AddHybrid(0, SpellKind.FireStorm, 25, 100, 100);   // Fire + Lightning
            AddHybrid(1, SpellKind.IceStorm, 28, 100, 100);    // Lightning + Ice
            AddHybrid(2, SpellKind.HelChains, 22, 95, 90);     // Ice + Dark
            AddHybrid(3, SpellKind.SoulHarvest, 20, 100, 120); // Dark + Life
            AddHybrid(4, SpellKind.Phoenix, 30, 110, 180);     // Life + Fire

            // Blessings, one per element, at tier 0.
            Add(Element.Fire, 0, SpellKind.BlessFire, 300, 24, 60);
            Add(Element.Lightning, 0, SpellKind.BlessLightning, 300, 24, 60);
            Add(Element.Ice, 0, SpellKind.BlessIce, 300, 24, 60);
            Add(Element.Dark, 0, SpellKind.BlessDark, 300, 24, 60);
            Add(Element.Life, 0, SpellKind.BlessLife, 300, 24, 60);
        }
    }
}
