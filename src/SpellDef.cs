using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// A spell in the catalogue: its element, tier, kind and base stats.
    /// The player's progress with it is kept separately (SpellState).
    /// </summary>
    public class SpellDef
    {
        public string Id;
        public string RuName;
        public string EnName;
        public string RuDesc;
        public string EnDesc;
        public string RuLabel;
        public string EnLabel;
        public Element Element;    // Hybrid — an element of two ingredients
        public int Tier;
        public SpellKind Kind;
        /// <summary>
        /// Built-in values. BasePower, BaseMana and BaseCooldown read the config entries instead
        /// when those are set.
        /// </summary>
        public float Power, Mana, Cooldown;
        // The two elements of a hybrid spell.
        public Element HybA;
        public Element HybB;
        public int HybridIndex = -1;
        public SyncedFloat CfgPower;
        public SyncedFloat CfgMana;
        public SyncedFloat CfgCooldown;

        /// <summary>
        /// Falls back to the Russian text when no English one is set.
        /// </summary>
        public string Name { get { return Lang.IsEn && EnName != null ? EnName : RuName; } }
        public string Desc { get { return Lang.IsEn && EnDesc != null ? EnDesc : RuDesc; } }
        public string PowerLabel { get { return Lang.IsEn && EnLabel != null ? EnLabel : RuLabel; } }

        /// <summary>A spell made of two elements.</summary>
        public bool IsHybrid { get { return Element == Element.Hybrid; } }

        /// <summary>Actual cast parameters: the configured value when present, otherwise the built-in one.</summary>
        public float BasePower { get { return CfgPower != null ? CfgPower.Value : Power; } }
        /// <summary>
        /// Ranks and the other multipliers in Progression scale these bases, so a configured value
        /// shifts the whole curve.
        /// </summary>
        public float BaseMana { get { return CfgMana != null ? CfgMana.Value : Mana; } }
        public float BaseCooldown { get { return CfgCooldown != null ? CfgCooldown.Value : Cooldown; } }

        public Color Color
        {
            get
            {
                if (!IsHybrid) return SpellDefs.ElementColor(Element);  // hybrids blend both colours
                // Lerp at 0.5 gives the midpoint of the two element colours.
                return Color.Lerp(SpellDefs.ElementColor(HybA), SpellDefs.ElementColor(HybB), 0.5f);
            }
        }
    }
}
