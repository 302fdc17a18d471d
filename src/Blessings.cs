/*
 * Builds two stat status effects per element charm, a timed one and an untimed passive copy,
 * caches both on the charm's definition and adds them to the object database. Tick runs at most
 * once a second for the local player, adds the passive whose element matches the player's chosen
 * passive spell and removes every other. Cast puts the timed effect on the caster and plays an
 * aura. MakePassive clones the timed effect, so it calls Make first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    public static class Blessings
    {
        /// <summary>
        /// One charm's settings. Se and Passive are created lazily and cached, so registration,
        /// Tick and Cast all share the same instances.
        /// </summary>
        private class Def
        {
            public Element Element;
            public Tx Name, Tooltip;
            public HitData.DamageType[] Resist;
            /// <summary>
            /// Regen multipliers of 1 leave regeneration unchanged. Speed defaults to 0.
            /// </summary>
            public float HealthRegen = 1f, StaminaRegen = 1f, Speed;
            public StatusEffect Se, Passive;
        }

        /// <summary>
        /// Each element appears once. Life has no Resist, so its effect carries no damage mods.
        /// </summary>
        private static readonly Def[] Defs =
        {
            new Def { Element = Element.Fire,      Name = new Tx("blessings.charm_of_fire"),      Tooltip = new Tx("blessings.flames_burn_you_half_as"),            Resist = new[] { HitData.DamageType.Fire } },
            new Def { Element = Element.Lightning, Name = new Tx("blessings.charm_of_lightning"), Tooltip = new Tx("blessings.your_feet_carry_you_on"),          Resist = new[] { HitData.DamageType.Lightning }, Speed = 0.1f, StaminaRegen = 1.25f },
            new Def { Element = Element.Ice,       Name = new Tx("blessings.charm_of_ice"),       Tooltip = new Tx("blessings.the_cold_cannot_touch_you"),          Resist = new[] { HitData.DamageType.Frost } },
            new Def { Element = Element.Dark,      Name = new Tx("blessings.charm_of_darkness"),  Tooltip = new Tx("blessings.the_poison_of_the_swamps"),           Resist = new[] { HitData.DamageType.Poison } },
            new Def { Element = Element.Life,      Name = new Tx("blessings.charm_of_life"),      Tooltip = new Tx("blessings.your_wounds_close_noticeably_faster"), HealthRegen = 1.5f },
        };

        public const float Duration = 300f;
        /// <summary>
        /// Earliest Time.time at which Tick does its work again.
        /// </summary>
        private static float _next;

        private static Def For(Element e)
        {
            // Linear search. An element with no entry gives null, and Cast then returns false.
            foreach (var d in Defs) if (d.Element == e) return d;
            return null;
        }

        private static StatusEffect Make(Def d)
        {
            // After the first call, the cached instance is returned unchanged.
            if (d.Se != null) return d.Se;
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "GaldrBless_" + d.Element;
            se.m_name = d.Name;
            se.m_tooltip = d.Tooltip;
            se.m_icon = GameArt.Element(d.Element);
            se.m_ttl = Duration;
            se.m_category = "galdr_bless_" + d.Element;
            se.m_startMessageType = MessageHud.MessageType.TopLeft;
            se.m_startMessage = d.Name;
            se.m_mods = new List<HitData.DamageModPair>();
            if (d.Resist != null)
                foreach (var t in d.Resist) se.m_mods.Add(new HitData.DamageModPair { m_type = t, m_modifier = HitData.DamageModifier.Resistant });
            se.m_healthRegenMultiplier = d.HealthRegen;
            se.m_staminaRegenMultiplier = d.StaminaRegen;
            try { se.m_speedModifier = d.Speed; } catch { }
            // The assignment caches the effect and returns it in one step.
            return d.Se = se;
        }

        private static StatusEffect MakePassive(Def d)
        {
            if (d.Passive != null) return d.Passive;
            // The copy inherits the mods, regen, icon and names of the timed effect. Only the
            // fields below differ.
            var se = (SE_Stats)Object.Instantiate(Make(d));
            se.name = "GaldrPassive_" + d.Element;
            // A ttl of 0 means the effect does not expire. Tick's removal is what ends it.
            se.m_ttl = 0;
            se.m_category = "galdr_passive";
            se.m_startMessage = "";
            se.m_startMessageType = MessageHud.MessageType.TopLeft;
            return d.Passive = se;
        }

        public static void RegisterObjectDB(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            foreach (var d in Defs)
            {
                var timed = Make(d);
                // The Contains checks keep repeated registration from adding duplicates.
                if (!db.m_StatusEffects.Contains(timed)) db.m_StatusEffects.Add(timed);
                var passive = MakePassive(d);
                if (!db.m_StatusEffects.Contains(passive)) db.m_StatusEffects.Add(passive);
            }
        }

        public static void Tick()
        {
            var player = Player.m_localPlayer;
            var mc = MagicController.Instance;
            // This return comes before _next is set, so a missing player or controller is retried
            // on the next call.
            if (player == null || mc == null || mc.Data == null || Time.time < _next) return;
            // Throttle: a call at 10.2 s blocks further work until 11.2 s.
            _next = Time.time + 1f;
            var seman = player.GetSEMan();
            // When the player is dead, the current effects are left as they are.
            if (seman == null || player.IsDead()) return;

            SpellDef passive = SpellDefs.Get(mc.Data.passive);
            // Only an unlocked tier-0 passive counts. Otherwise passive is null and every charm
            // passive is removed.
            if (passive != null && (passive.Tier != 0 || !Progression.Unlocked(passive))) passive = null;

            foreach (var d in Defs)
            {
                var effect = MakePassive(d);
                // The name hash is the key HaveStatusEffect and RemoveStatusEffect use.
                int hash = effect.name.GetStableHashCode();
                bool want = passive != null && passive.Element == d.Element;
                bool have = seman.HaveStatusEffect(hash);
                if (want && !have) seman.AddStatusEffect(effect);
                else if (!want && have) seman.RemoveStatusEffect(hash);
            }
        }

        // On-cast rider: the caster is briefly wreathed in their element.
        public static bool Cast(CastContext c)
        {
            var d = For(c.D.Element);
            if (d == null || c.P == null) return false;
            var se = Make(d);
            var seman = c.P.GetSEMan();
            if (seman == null) return false;
            // The effect is first added by hash. If that does not leave it on the caster, the
            // instance itself is added.
            seman.AddStatusEffect(se.name.GetStableHashCode());
            if (!seman.HaveStatusEffect(se.name.GetStableHashCode())) seman.AddStatusEffect(se);
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.8f, 2.5f, 0, c.P);
            return true;
        }
    }
}
