/*
 * Named integer codes for damage kinds, status effects, elements, visual effect kinds and spells,
 * each member pinned to an explicit value so its number does not depend on its position in the
 * list.
 */
namespace Galdr
{
    public enum DmgType
    {
        Fire = 0,
        Frost = 1,
        Lightning = 2,
        Spirit = 3,
    }

    public enum EffectType
    {
        Slow = 0,
        Root = 1,
        Curse = 2,
        Shield = 3,
        ShieldSlow = 4,
        DeathSave = 5,
        Cleanse = 6,
        Burn = 7,
        Thaw = 8,
        Douse = 9,
    }

    /// <summary>
    /// Fire is 0 here as in DmgType, but the numbering differs after it: Lightning is 1 here and 2
    /// there, so casting one enum to the other by value maps to the wrong names.
    /// </summary>
    public enum Element
    {
        Fire = 0,
        Lightning = 1,
        Ice = 2,
        Dark = 3,
        Life = 4,
        Hybrid = 5,
    }

    public enum FxType
    {
        Projectile = 0,
        Impact = 1,
        Bolt = 2,
        Burst = 3,
        Zone = 4,
        Wall = 5,
        Meteor = 6,
        Beam = 7,
        Aura = 8,
        Vortex = 9,
        Blink = 10,
        Harvest = 11,
        Cast = 12,
        Fizzle = 13,
    }

    /// <summary>
    /// Thirty-five members numbered 0 to 34 with no gaps, so any integer in that range casts to a
    /// named spell.
    /// </summary>
    public enum SpellKind
    {
        FireBolt = 0,
        Ignite = 1,
        Explosion = 2,
        FireWall = 3,
        Meteor = 4,
        Spark = 5,
        Chain = 6,
        Blink = 7,
        ThunderNova = 8,
        ThorsWrath = 9,
        IceShard = 10,
        FrostCone = 11,
        Freeze = 12,
        IceArmor = 13,
        EternalWinter = 14,
        Curse = 15,
        Drain = 16,
        Fear = 17,
        SummonDraugr = 18,
        HelGate = 19,
        Heal = 20,
        Regen = 21,
        Ward = 22,
        Cleanse = 23,
        Resurrect = 24,
        FireStorm = 25,
        IceStorm = 26,
        HelChains = 27,
        SoulHarvest = 28,
        Phoenix = 29,
        BlessFire = 30,
        BlessLightning = 31,
        BlessIce = 32,
        BlessDark = 33,
        BlessLife = 34,
    }
}
