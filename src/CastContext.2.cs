/*
 * Carries one cast's caster, spell and power; the first enemy hit adds a reward and raises the
 * caster's elemental magic skill.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Per-cast context: the caster, the spell and its power; rewards the first enemy hit once.
    public class CastContext
    {
        public Player P;
        public SpellDef D;
        public float Power;
        bool _rewarded;
        public string Id { get { return D.Id; } }

        public void OnEnemyHit()
        {
            if (_rewarded) return;
            _rewarded = true;
            Rewards.MarkActive();
            // The reward is a tenth of ManaOf(D) times CastPerTier, so a value of 50 with a
            // setting of 2 gives 5.
            Rewards.Add(Progression.ManaOf(D) * 0.1f * GaldrConfig.CastPerTier.Value, Lang.T("заклинания", "spells"));
            try
            {
                if (P != null) P.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
            }
            catch (Exception)
            {
            }
        }
    }
}
