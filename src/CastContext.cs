/*
 * Holds the caster, spell and power of one cast, and grants its reward and skill gain only on the
 * first enemy hit.
 */
using UnityEngine;

namespace Galdr;

public class CastContext
{
    public Player P;
    public SpellDef D;
    public float Power;
    public string Id => D.Id;
    private bool _rewarded;
    public void OnEnemyHit()
    {
        // Later hits return here, so one cast never pays twice.
        if (_rewarded) return;
        _rewarded = true;
        Rewards.MarkActive();
        Rewards.Add(Progression.ManaOf(D) * 0.1f * GaldrConfig.CastPerTier.Value,
            Lang.T("spellcaster.spells"), "cast");
        try { if (P != null) P.RaiseSkill(Progression.SkillOf(D), 1f); } catch { }
    }
}
