/*
 * Declares the enum vocabularies used for spells: elements, damage types, status effects, visual
 * effect kinds and the spell list, with no behavior of their own.
 */
namespace Galdr
{
    // Spell elements
    public enum Element
    {
        Fire,       // Огненная
        Lightning,  // Молния
        Ice,        // Ледяной
        Dark,       // Тёмная
        Life,       // Жизненная
        Hybrid      // Гибрид
    }

    public enum DmgType { Fire, Frost, Lightning, Spirit }

    public enum EffectType
    {
        Slow, Root, Curse, Shield, ShieldSlow, DeathSave, Cleanse, Burn, Thaw, Douse
    }

    public enum FxType { Projectile, Impact, Bolt, Burst, Zone, Wall, Meteor, Beam, Aura, Vortex, Blink, Harvest, Cast }

    /// <summary>
    /// No explicit values are assigned, so each member's number follows its position, grouped five
    /// per school with the blessings last.
    /// </summary>
    public enum SpellKind
    {
        // Огонь
        FireBolt, Ignite, Explosion, FireWall, Meteor,
        // Молния
        Spark, Chain, Blink, ThunderNova, ThorsWrath,
        // Лёд
        IceShard, FrostCone, Freeze, IceArmor, EternalWinter,
        // Хаос
        Curse, Drain, Fear, SummonDraugr, HelGate,
        // Жизнь
        Heal, Regen, Ward, Cleanse, Resurrect,
        // Гибрид
        FireStorm, IceStorm, HelChains, SoulHarvest, Phoenix,
        // Благословения
        BlessFire, BlessLightning, BlessIce, BlessDark, BlessLife
    }
}
