using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// What a worn focus does: more power and a shorter cooldown for spells of its element,
    /// and drawbacks such as a weakened element, less power for every other element,
    /// slower mana or health recovery. Mana on a kill is the one other gain.
    /// The first equipped focus counts; the lookup is cached for half a second.
    /// </summary>
    public static class Foci
    {
        public class Fx
        {
            public Element El;
            public float Power;
            public float Cooldown;
            /// <summary>Fraction of mana regeneration taken away.</summary>
            public float Regen;
            /// <summary>Element power taken away from every other.</summary>
            public float OthersPower;
            public bool HasWeak;
            public Element Weak;
            public float WeakPower;
            /// <summary>Mana restored on a kill.</summary>
            public float KillMana;
            /// <summary>Health regeneration multiplier; the mana one is <see cref="Regen"/>. 1 if unchanged.</summary>
            public float HpRegen = 1f;
        }

        /// <summary>
        /// Keys are the item ids from ManaFoods definitions, as looked up in Current.
        /// </summary>
        public static readonly Dictionary<string, Fx> ById = new Dictionary<string, Fx>
        {
            { "GaldrFocus_Fire1",      new Fx { El = Element.Fire, Power = 0.20f, HasWeak = true, Weak = Element.Ice,      WeakPower = 0.30f } },
            { "GaldrFocus_Fire2",      new Fx { El = Element.Fire, Power = 0.30f, Cooldown = 0.10f, HasWeak = true, Weak = Element.Ice, WeakPower = 0.50f } },
            { "GaldrFocus_Lightning1", new Fx { El = Element.Lightning, Power = 0.15f, Cooldown = 0.15f, Regen = 0.15f } },
            { "GaldrFocus_Lightning2", new Fx { El = Element.Lightning, Power = 0.25f, Cooldown = 0.20f, Regen = 0.25f } },
            { "GaldrFocus_Ice1",       new Fx { El = Element.Ice,  Power = 0.20f, HasWeak = true, Weak = Element.Fire,     WeakPower = 0.30f } },
            { "GaldrFocus_Ice2",       new Fx { El = Element.Ice,  Power = 0.30f, Cooldown = 0.10f, HasWeak = true, Weak = Element.Fire, WeakPower = 0.50f } },
            { "GaldrFocus_Dark1",      new Fx { El = Element.Dark, Power = 0.20f, KillMana = 3f,  HpRegen = 0.75f } },
            { "GaldrFocus_Dark2",      new Fx { El = Element.Dark, Power = 0.30f, KillMana = 6f,  HpRegen = 0.60f, HasWeak = true, Weak = Element.Life, WeakPower = 0.30f } },
            { "GaldrFocus_Life1",      new Fx { El = Element.Life, Power = 0.25f, OthersPower = 0.15f } },
            { "GaldrFocus_Life2",      new Fx { El = Element.Life, Power = 0.35f, Cooldown = 0.10f, OthersPower = 0.25f } }
        };

        private static Fx _cur;
        private static float _next;
        private static Player _for;

        public static Fx Current()
        {
            Player p = Player.m_localPlayer;
            // The cache is tied to the player object, so a new local player is looked up at once.
            // Otherwise equipment changes show up within 0.5 s.
            if (p == _for && Time.time < _next) return _cur;
            // _cur is cleared first, so a missing player or inventory caches null for the half
            // second.
            _for = p; _next = Time.time + 0.5f; _cur = null;
            if (p == null || p.GetInventory() == null) return null;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                ManaFoods.Def d = ManaFoods.Of(item);
                Fx f;
                if (d != null && d.Kind == ManaFoods.Kind.Focus && ById.TryGetValue(d.Id, out f))
                { _cur = f; break; }
            }
            return _cur;
        }

        public static bool Equipped(Element e)
        {
            Fx f = Current();
            return f != null && f.El == e;
        }

        private static bool Touches(SpellDef d, Element e)
        {
            return d.IsHybrid ? (d.HybA == e || d.HybB == e) : d.Element == e;
        }

        /// <summary>How much a spell is weakened or strengthened by the worn focus: 1 normally.</summary>
        public static float PowerMult(SpellDef d)
        {
            Fx f = Current();
            // Tier 0 spells are never changed by a focus.
            if (f == null || d == null || d.Tier == 0) return 1f;
            float m = 1f;
            // OthersPower applies only to spells that do not touch the focus element.
            if (Touches(d, f.El)) m += f.Power;
            else m -= f.OthersPower;
            // A hybrid that touches both the focus element and the weak one gets no weak penalty.
            // For example, Fire2 on an Ice spell gives 1 − 0.5 = 0.5, and Life2 on a Fire spell
            // gives 0.75.
            if (f.HasWeak && Touches(d, f.Weak) && !Touches(d, f.El)) m -= f.WeakPower;
            // The floor means no focus can take a spell below 20% power.
            return Mathf.Max(0.2f, m);
        }

        /// <summary>Multiplier on a spell's cooldown: shorter, never longer.</summary>
        public static float CooldownMult(SpellDef d)
        {
            Fx f = Current();
            // The result is never above 1. For example, Lightning2 gives 1 − 0.20 = 0.8.
            return f != null && d != null && d.Tier != 0 && Touches(d, f.El) ? (1f - f.Cooldown) : 1f;
        }

        /// <summary>Fraction of mana regeneration taken away by the worn focus.</summary>
        public static float RegenPenalty()
        {
            Fx f = Current();
            return f != null ? f.Regen : 0f;
        }

        /// <summary>Called when the player kills something: a focus that wants it restores mana.</summary>
        public static void OnKill()
        {
            Fx f = Current();
            MagicController mc = MagicController.Instance;
            if (f == null || f.KillMana <= 0f || mc == null || mc.Data == null) return;
            // Mana on a kill is capped at MaxMana.
            mc.Mana = Mathf.Min(mc.MaxMana(), mc.Mana + f.KillMana);
        }

        /// <summary>Power and cooldown change for the cast card, or null if the focus doesn't touch the spell.</summary>
        public static string Summary(SpellDef d)
        {
            if (Current() == null || d == null) return null;
            float m = PowerMult(d);
            float cd = CooldownMult(d);
            // The tolerance absorbs float error, so an untouched spell returns null.
            if (Mathf.Abs(m - 1f) < 0.001f && cd > 0.999f) return null;
            // For example, m = 0.5 gives "−" and 50, and m = 1.3 gives "+" and 30.
            string s = Lang.F("foci.summary", m >= 1f ? "+" : "−", Mathf.RoundToInt(Mathf.Abs(m - 1f) * 100f));
            // For example, cd = 0.8 shows 20.
            if (cd < 0.999f) s += Lang.F("foci.summary_cooldown", Mathf.RoundToInt((1f - cd) * 100f));
            return s;
        }

        /// <summary>Tooltip lines for the inventory: what the focus does when it's worn.</summary>
        public static string Describe(string id)
        {
            Fx f;
            // An unknown id gives an empty tooltip.
            if (!ById.TryGetValue(id, out f)) return "";
            string el = SpellDefs.ElementName(f.El).ToLowerInvariant();
            StringBuilder sb = new StringBuilder();
            sb.Append(Lang.F("foci.line_power", el, Mathf.RoundToInt(f.Power * 100f)));
            if (f.Cooldown > 0f) sb.Append(Lang.F("foci.line_cooldown", Mathf.RoundToInt(f.Cooldown * 100f)));
            if (f.KillMana > 0f) sb.Append(Lang.F("foci.line_killmana", f.KillMana));
            // Every entry in ById has at least one drawback, so this colored block is never empty.
            sb.Append("\n<color=#d06050>");
            List<string> drawbacks = new List<string>();
            if (f.HasWeak) drawbacks.Add(Lang.F("foci.line_weak", SpellDefs.ElementName(f.Weak).ToLowerInvariant(), Mathf.RoundToInt(f.WeakPower * 100f)));
            if (f.OthersPower > 0f) drawbacks.Add(Lang.F("foci.line_others", Mathf.RoundToInt(f.OthersPower * 100f)));
            if (f.Regen > 0f) drawbacks.Add(Lang.F("foci.line_mana_slower", Mathf.RoundToInt(f.Regen * 100f)));
            if (f.HpRegen < 1f) drawbacks.Add(Lang.F("foci.line_hp_slower", Mathf.RoundToInt((1f - f.HpRegen) * 100f)));
            // This line is text only, and no Fx field carries it.
            if (f.El == Element.Fire) drawbacks.Add(Lang.T("foci.rain_dulls_fire_even_more"));
            sb.Append(string.Join("\n", drawbacks.ToArray()));
            sb.Append("</color>");
            return sb.ToString();
        }

        /// <summary>Status effect for a worn focus that slows health regeneration, or null if it doesn't.</summary>
        public static StatusEffect EquipEffect(string id, string name)
        {
            Fx f;
            // Only foci with HpRegen below 1 get an effect, which for now means the Dark ones.
            if (!ById.TryGetValue(id, out f) || f.HpRegen >= 1f) return null;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_" + id;
            se.m_name = name;
            se.m_tooltip = Lang.T("foci.health_regenerates_slower");
            // For example, 0.75 keeps 75% of health regeneration, which Describe shows as 25%
            // slower.
            se.m_healthRegenMultiplier = f.HpRegen;
            se.m_icon = GameArt.Element(f.El);
            return se;
        }
    }
}
