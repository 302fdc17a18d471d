/*
 * Holds the focus catalogue, where each id maps to an effect record. A record boosts its own
 * element and may weaken one other element or all others, cut cooldowns, slow mana or health
 * regen, or return mana on kills. Current finds the first equipped item that ManaFoods.Of
 * classifies as a known focus and caches it for 0.5 s per local player. PowerMult, CooldownMult,
 * RegenPenalty, OnKill and Summary all read through that cache. Describe and EquipEffect need only
 * the id: one builds the tooltip, the other an SE_Stats effect that slows health regen.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Фокусы: надеваемые предметы, усиливающие одну стихию ценой ослабления другого
    public static class Foci
    {
        /// <summary>
        /// Fractions except KillMana, which is flat mana. Power is added for the focus element,
        /// OthersPower and WeakPower are subtracted, Cooldown and Regen are shares to cut, and
        /// HpRegen is a multiplier where 1 means unchanged.
        /// </summary>
        public class Fx
        {
            public Element El;
            public float Power;
            public float Cooldown;
            public float Regen;
            public float OthersPower;
            /// <summary>
            /// Defaults to 1, so only entries that set it slow health regen, and only those get a
            /// status effect from EquipEffect.
            /// </summary>
            public float HpRegen = 1f;
            public bool HasWeak;
            public Element Weak;
            public float WeakPower;
            public float KillMana;
        }

        /// <summary>
        /// Keyed by the id that ManaFoods reports for the item. Example: GaldrFocus_Fire2 on a pure
        /// ice spell gives 1 − 0.5 = 0.5 power, and on a fire spell 1.3 power with 0.9 cooldown.
        /// </summary>
        public static readonly Dictionary<string, Fx> ById = new Dictionary<string, Fx>
                                    {
                                        { "GaldrFocus_Fire1",
                                          new Fx
                                              {
                                                  El = Element.Fire, Power = 0.2f, HasWeak = true, Weak = Element.Ice,
                                                  WeakPower = 0.3f
                                              }
                                        },
                                        { "GaldrFocus_Fire2",
                                          new Fx
                                              {
                                                  El = Element.Fire, Power = 0.3f, Cooldown = 0.1f, HasWeak = true,
                                                  Weak = Element.Ice, WeakPower = 0.5f
                                              }
                                        },
                                        { "GaldrFocus_Lightning1",
                                          new Fx
                                              {
                                                  El = Element.Lightning, Power = 0.15f, Cooldown = 0.15f,
                                                  Regen = 0.15f
                                              }
                                        },
                                        { "GaldrFocus_Lightning2",
                                          new Fx
                                              {
                                                  El = Element.Lightning, Power = 0.25f, Cooldown = 0.20f,
                                                  Regen = 0.25f
                                              }
                                        },
                                        { "GaldrFocus_Ice1",
                                          new Fx
                                              {
                                                  El = Element.Ice, Power = 0.2f, HasWeak = true, Weak = Element.Fire,
                                                  WeakPower = 0.3f
                                              }
                                        },
                                        { "GaldrFocus_Ice2",
                                          new Fx
                                              {
                                                  El = Element.Ice, Power = 0.3f, Cooldown = 0.1f, HasWeak = true,
                                                  Weak = Element.Fire, WeakPower = 0.5f
                                              }
                                        },
                                        { "GaldrFocus_Dark1",
                                          new Fx
                                              {
                                                  El = Element.Dark, Power = 0.2f, KillMana = 3f, HpRegen = 0.75f
                                              }
                                        },
                                        { "GaldrFocus_Dark2",
                                          new Fx
                                              {
                                                  El = Element.Dark, Power = 0.3f, KillMana = 6f, HpRegen = 0.6f,
                                                  HasWeak = true,
                                                  Weak = Element.Life, WeakPower = 0.3f
                                              }
                                        },
                                        { "GaldrFocus_Life1",
                                          new Fx { El = Element.Life, Power = 0.25f, OthersPower = 0.15f }
                                        },
                                        { "GaldrFocus_Life2",
                                          new Fx
                                              {
                                                  El = Element.Life, Power = 0.35f, Cooldown = 0.10f, OthersPower = 0.25f
                                              }
                                        },
                                    };

        static Fx _cur;
        static
            float _next;
        /// <summary>
        /// Cache key for Current. A different local player, such as after respawn, bypasses the 0.5
        /// s window.
        /// </summary>
        static Player _for;

        public static Fx Current()
        {
            var p = Player.m_localPlayer;
            // Inside the window the cached result is returned, even when it is null.
            if (p == _for && Time.time < _next)
            {
                return _cur;
            }

            _for = p;
            _next = Time.time + 0.5f;
            // Cleared before the search, so unequipping takes effect within 0.5 s. A missing
            // player or inventory caches null.
            _cur = null;
            if (p == null || p.GetInventory() == null)
            {
                return null;
            }

            // Действует первый найденный надетый фокус
            foreach (var it in p.GetInventory().GetEquippedItems())
            {
                var dt = ManaFoods.Of(it);
                if (dt != null && dt.Kind == ManaFoods.Kind.Focus && ById.TryGetValue(dt.Id, out var f))
                {
                    _cur = f;
                    // Only the first matching equipped focus applies; any further foci are
                    // ignored.
                    break;
                }
            }

            return _cur;
        }

        public static bool Equipped(Element e)
        {
            var f = Current();
            return f != null && f.El == e;
        }

        /// <summary>
        /// A hybrid spell touches both of its elements. d is not checked for null here, so callers
        /// check it first.
        /// </summary>
        static bool Touches(SpellDef d, Element e)
        {
            if (!d.IsHybrid)
            {
                return d.Element == e;
            }
            return d.HybA == e || d.HybB == e;
        }

        public static float PowerMult(SpellDef d)
        {
            var f = Current();
            // Tier 0 spells are never changed by a focus.
            if (f == null || d == null || d.Tier == 0)
            {
                return 1f;
            }

            float k = 1f;
            if (Touches(d, f.El))
            {
                k += f.Power;
            }
            else
            {
                // OthersPower lowers every spell that does not touch the focus element. Life foci
                // are the only entries that set it.
                k -= f.OthersPower;
            }

            // A hybrid that touches both the focus element and the weak one gets the bonus and no
            // penalty. For example, a fire/ice hybrid with GaldrFocus_Fire2 gets 1.3.
            if (f.HasWeak && Touches(d, f.Weak) && !Touches(d, f.El))
            {
                k -= f.WeakPower;
            }

            // Floor of 0.2. The listed entries never reach it; the lowest is 0.5, for the weak
            // element of the level-2 fire and ice foci.
            return Mathf.Max(0.2f, k);
        }

        public static float CooldownMult(SpellDef d)
        {
            var f = Current();
            if (f == null || d == null || d.Tier == 0 || !Touches(d, f.El))
            {
                return 1f;
            }

            // Example: GaldrFocus_Lightning2 gives 0.8. Foci without Cooldown give 1 even for
            // their own element.
            return 1f - f.Cooldown;
        }

        public static float RegenPenalty()
        {
            var f = Current();
            // Returns the regen share to remove, for example 0.15 for GaldrFocus_Lightning1, or 0
            // without a focus.
            return f != null ? f.Regen : 0f;
        }

        public static void OnKill()
        {
            var f = Current();
            // Only the dark foci set KillMana, so the others return here.
            if (f == null || f.KillMana <= 0f)
            {
                return;
            }

            var c = MagicController.Instance;
            if (c == null || c.Data == null)
            {
                return;
            }

            // Flat mana added and capped at MaxMana, for example +6 with GaldrFocus_Dark2.
            c.Mana = Mathf.Min(c.MaxMana(), c.Mana + f.KillMana);
        }

        public static string Summary(SpellDef d)
        {
            if (Current() == null || d == null)
            {
                return null;
            }

            float p = PowerMult(d);
            float c = CooldownMult(d);
            // Returns null when neither power nor cooldown changes. Example: GaldrFocus_Fire1 on
            // an ice spell gives "focus −30%", because the sign comes from p and the size from its
            // distance to 1.
            if (Mathf.Abs(p - 1f) < 1e-3f && c > 0.999f)
            {
                return null;
            }

            string s = Lang.T("фокус ", "focus ") + (p >= 1f ? "+" : "−") + Mathf.RoundToInt(Mathf.Abs(p - 1f) * 100f)
                       + "%";
            if (c < 0.999f)
            {
                s = s + Lang.T(", перезарядка −", ", cooldown −") + Mathf.RoundToInt((1f - c) * 100f) + "%";
            }

            return s;
        }

        // Текст описания фокуса: бонусы и плата за них
        public static string Describe(string id)
        {
            if (ById.TryGetValue(id, out var f))
            {
                string el = SpellDefs.ElementName(f.El).ToLowerInvariant();
                var sb = new System.Text.StringBuilder();
                // The power line is always present. Further lines are added only for fields above
                // zero.
                sb.Append(el).Append(Lang.T(": сила <color=orange>+", ": power <color=orange>+"))
                    .Append(Mathf.RoundToInt(f.Power * 100f)).Append("%</color>");
                if (f.Cooldown > 0f)
                {
                    sb.Append(Lang.T(", перезарядка <color=orange>−", ", cooldown <color=orange>−"))
                        .Append(Mathf.RoundToInt(f.Cooldown * 100f)).Append("%</color>");
                }

                if (f.KillMana > 0f)
                {
                    sb.Append(Lang.T(
                                  "\nУбийство возвращает <color=orange>",
                                  "\nEach kill restores <color=orange>"))
                        .Append(f.KillMana).Append(Lang.T("</color> маны", "</color> mana"));
                }

                // All cost lines are joined inside one red colour tag, which is closed after them.
                sb.Append("\n<color=#d06050>");
                var cost = new List<string>();
                if (f.HasWeak)
                {
                    cost.Add(SpellDefs.ElementName(f.Weak).ToLowerInvariant() + Lang.T(" слабее на ", " weaker by ")
                                                                              + Mathf.RoundToInt(f.WeakPower * 100f) +
                             "%");
                }

                if (f.OthersPower > 0f)
                {
                    cost.Add(Lang.T("остальные стихии слабее на ", "other elements weaker by ")
                             + Mathf.RoundToInt(f.OthersPower * 100f) + "%");
                }

                if (f.Regen > 0f)
                {
                    cost.Add(Lang.T("мана восстанавливается на ", "mana regenerates ") +
                             Mathf.RoundToInt(f.Regen * 100f) + Lang.T("% медленнее", "% slower"));
                }

                if (f.HpRegen < 1f)
                {
                    cost.Add(Lang.T("здоровье восстанавливается на ", "health regenerates ")
                             + Mathf.RoundToInt((1f - f.HpRegen) * 100f) + Lang.T("% медленнее", "% slower"));
                }

                // Only adds text here. No rain effect is computed in this class.
                if (f.El == Element.Fire)
                {
                    cost.Add(Lang.T("в дождь огонь гаснет сильнее", "rain dulls fire even more"));
                }

                sb.Append(string.Join("\n", cost.ToArray())).Append("</color>");
                return sb.ToString();
            }

            // An unknown id gives an empty string.
            return "";
        }

        // Статус-эффект фокуса: только если фокус замедляет восстановление здоровья
        public static StatusEffect EquipEffect(string id, string name)
        {
            if (!ById.TryGetValue(id, out var f))
            {
                return null;
            }

            // Only foci with HpRegen below 1 (the dark ones) get a status effect; for all others
            // the method returns null.
            if (f.HpRegen >= 1f)
            {
                return null;
            }

            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_" + id;
            se.m_name = name;
            se.m_tooltip = Lang.T("Здоровье восстанавливается медленнее.", "Health regenerates slower.");
            // The catalogue value is used directly as the multiplier, for example 0.6 for
            // GaldrFocus_Dark2.
            se.m_healthRegenMultiplier = f.HpRegen;
            se.m_icon = GameArt.Element(f.El);
            return se;
        }
    }
}
