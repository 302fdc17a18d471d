using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Galdr
{
    // Targeting and damage. Damage is dealt through the native Character.Damage so
    // stagger, blocking, armor, sound and the kill feed all behave as if a player swung.
    public static class Combat
    {
        public const short Marker = 77;   // tags every galdr HitData; >= 77 identifies all, the rest is the element
        public const float AimCone = 0.21f;

        /// <summary>
        /// The galdr range is Marker through Marker + 4. It matches the encoding in Damage.
        /// </summary>
        public static bool IsOurs(HitData hit)
        {
            return hit != null && hit.m_toolTier >= Marker && hit.m_toolTier <= Marker + 4;
        }

        public static DmgType? TypeOf(HitData hit)
        {
            // This inverts the encoding in Damage: 77 gives null, and 79 gives DmgType value 1.
            return IsOurs(hit) && hit.m_toolTier != Marker ? (DmgType?)(hit.m_toolTier - Marker - 1) : null;
        }

        /// <summary>
        /// Null, dead or the caster is never an enemy. Another player is an enemy only when
        /// AllowPvp is at least 0.5 and both have PVP on. A tamed creature is an enemy only when
        /// Summons calls it hostile.
        /// </summary>
        public static bool IsEnemy(Character c, Player caster)
        {
            if (c == null || caster == null || c == (Character)caster || c.IsDead()) return false;
            if (c.IsPlayer())
            {
                if (GaldrConfig.AllowPvp.Value < 0.5f) return false;
                var pl = c as Player;
                return pl != null && pl.IsPVPEnabled() && caster.IsPVPEnabled();
            }
            return !c.IsTamed() || Summons.Hostile(c, caster);
        }

        public static bool IsAlly(Character c, Player caster)
        {
            if (c == null || caster == null || c.IsDead()) return false;
            if (c == (Character)caster) return true;
            // Any player who is not an enemy counts as an ally, so with PVP off every living
            // player does.
            if (c.IsPlayer()) return !(IsEnemy(c, caster));
            return c.IsTamed() && !Summons.Hostile(c, caster);
        }

        public static Vector3 Eye(Player p)
        {
            // Without an eye transform, a point 1.6 m above the feet is used.
            return p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
        }

        public static Vector3 Hand(Character c)
        {
            if (c == null) return Vector3.zero;
            // Errors reading equipment are swallowed. The fallback is 0.3 m below the eye, or
            // below the center for non-players.
            try
            {
                var ve = c.GetComponent<VisEquipment>();
                if (ve != null && ve.m_rightHand != null) return ve.m_rightHand.position;
            }
            catch { }
            var p = c as Player;
            return (p != null ? Eye(p) : c.GetCenterPoint()) - Vector3.up * 0.3f;
        }

        // Where the crosshair points: the camera forward ray, else the eye along the body's facing.
        public static Ray AimRay(Player p)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null && Camera.main != null) cam = Camera.main.transform;
            return cam != null ? new Ray(cam.position, cam.forward) : new Ray(Eye(p), p.transform.forward);
        }

        public static Vector3 FlatForward(Player p)
        {
            // Horizontal component of the aim. A ray pointed straight up or down
            // falls back to the body's facing.
            var f = AimRay(p).direction;
            f.y = 0f;
            // A horizontal part shorter than about 0.03 m is too small to normalize reliably.
            return f.sqrMagnitude < 0.001f ? p.transform.forward : f.normalized;
        }

        // Along the crosshair; the first thing it meets, else where it passes the edge of range.
        static readonly RaycastHit[] HitBuf = new RaycastHit[64];
        /// <summary>
        /// The buffer and comparer are reused between calls. Past 64 colliders, the rest are
        /// dropped.
        /// </summary>
        static readonly IComparer<RaycastHit> ByDistance = new HitDistance();

        sealed class HitDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }

        public static Vector3 Aim(Player p, float range, out Character hitChar)
        {
            var ray = AimRay(p);
            var eye = Eye(p);
            // Example: with the camera 3 m behind the eye and range 20, the ray reaches 23 m.
            float camDist = Vector3.Distance(ray.origin, eye);       // hits are measured from the camera
            float reach = range + camDist;                            // a target is `range` from the body

            // Every collider along the crosshair, nearest first, so the caster's own
            // body and anything behind the camera can be skipped.
            int n = Physics.RaycastNonAlloc(ray, HitBuf, reach, ~4, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no set order, so they are sorted before the first is
            // taken.
            Array.Sort(HitBuf, 0, n, ByDistance);

            for (int i = 0; i < n; i++)
            {
                var hit = HitBuf[i];
                if (hit.collider == null) continue;
                var c = hit.collider.GetComponentInParent<Character>();
                if (c == p) continue;
                // Hits nearer than 80% of the camera distance lie between the camera and the
                // caster. At 3 m, that is anything within 2.4 m.
                if (hit.distance < camDist * 0.8f) continue;
                // The first remaining hit can be terrain or a building. Then hitChar is null, but
                // its point is still returned.
                hitChar = c;
                return hit.point;   // world, vertical aim included, not the body's plane
            }

            hitChar = null;
            return ray.origin + ray.direction * reach;
        }

        // The thing being aimed at, for actions that spend themselves on a target (taming).
        // The raycast is exact, but a target that is almost on the crosshair still counts:
        // failing that, the nearest candidate about the body.
        public static Character AimTarget(Player p, float range, Func<Character, bool> filter, float near = 6f)
        {
            Character hit;
            Aim(p, range, out hit);
            // The filter only judges the raycast hit. A blocked or rejected hit falls through to
            // scoring.
            if (hit != null && filter(hit)) return hit;

            // Score by how well it sits on the camera's ray rather than slicing a flat cone,
            // so a target standing slightly wide of the crosshair still counts.
            var ray = AimRay(p);
            var eye = Eye(p);

            Character best = null;
            float bestScore = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !filter(c)) continue;

                var to = c.GetCenterPoint() - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                if (along <= 0f) continue;
                // Range counts from the eye, as in Aim.
                if (Vector3.Distance(eye, c.GetCenterPoint()) > range) continue;

                // This is the perpendicular distance from the ray, because Ray keeps its direction
                // normalized. The allowed width is at least 2.5 m and grows 0.21 m per metre,
                // giving 4.2 m at 20 m.
                float off = Vector3.Cross(ray.direction, to).magnitude;
                float width = Mathf.Max(2.5f, along * AimCone);
                if (off > width) continue;

                // Closeness to the ray dominates, and distance adds about a quarter at most.
                // Example: 1 m off at width 2.5 and 10 m along with range 20 scores 0.4 + 0.125 =
                // 0.525.
                float score = off / width + along / range * 0.25f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            // A near of zero or less turns the fallback off.
            if (best != null || near <= 0f) return best;

            // Nothing on the crosshair: settle for the nearest one about the body, within reach.
            var here = p.transform.position;
            var facing = FlatForward(p);
            // Starting at near means only candidates within that flat distance qualify, and each
            // closer one tightens the limit.
            float bestDist = near;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !filter(c)) continue;
                var to = c.transform.position - here;
                to.y = 0f;
                float d = to.magnitude;
                if (d > bestDist) continue;
                // Within 0.5 m, facing is ignored. Beyond that, anything more than about 78
                // degrees off the facing is rejected.
                if (d > 0.5f && Vector3.Dot(to / d, facing) < 0.2f) continue;   // not behind
                bestDist = d;
                best = c;
            }
            return best;
        }

        public static List<Character> InRadius(Vector3 center, float radius, Func<Character, bool> filter)
        {
            var result = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || !filter(c)) continue;
                // Either the feet or the center inside the radius is enough, so tall bodies are
                // still caught.
                if (Vector3.Distance(c.transform.position, center) <= radius ||
                    Vector3.Distance(c.GetCenterPoint(), center) <= radius)
                    result.Add(c);
            }
            return result;
        }

        public static void Damage(Player caster, Character target, float amount, DmgType type,
                                  Vector3 dir, float push = 0f, float stagger = 0f)
        {
            var dt = new HitData.DamageTypes();
            Add(ref dt, type, amount);
            Damage(caster, target, dt, dir, push, stagger, type);
        }

        public static void Add(ref HitData.DamageTypes dt, DmgType type, float amount)
        {
            dt.m_damage += amount;
        }

        // Shared by spells that already carry a full DamageTypes (bleed, drain, vampiric).
        public static void Damage(Player caster, Character target, HitData.DamageTypes dt,
                                  Vector3 dir, float push = 0f, float stagger = 0f, DmgType? type = null)
        {
            if (target == null || target.IsDead()) return;
            var hit = new HitData();
            hit.m_damage = dt;
            hit.m_point = target.GetCenterPoint();
            // The caster must be non-null, because it is read for the fallback direction and set
            // as attacker.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : caster.transform.forward;
            hit.m_pushForce = push;
            // Zero leaves HitData's own stagger multiplier in place.
            if (stagger > 0f) hit.m_staggerMultiplier = stagger;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            // The element travels in the tool tier, not in the damage split. No type gives 77, and
            // DmgType value 2 gives 80.
            hit.m_toolTier = (short)(Marker + (type.HasValue ? 1 + (int)type.Value : 0));
            hit.SetAttacker(caster);
            // A failing stat hook must not stop the hit.
            try { Stats.OnSpellHit(caster, target, hit); }
            catch { }
            // The previous value is restored rather than cleared, so a hit dealt inside another
            // keeps the flag. The finally block restores it even if Damage throws.
            bool was = Stats.InSpell;
            Stats.InSpell = true;
            try { target.Damage(hit); } finally { Stats.InSpell = was; }
        }

        // Burn over a few seconds, with a spark of fire at the start and on alternate ticks.
        public static IEnumerator Burn(CastContext c, Character target, float total, float seconds)
        {
            if (c == null || c.P == null || target == null) yield break;
            // Weakness applies only to non-player enemies. An immune target gets no burn, no
            // effect and no mark.
            float mult = IsEnemy(target, c.P) && !target.IsPlayer() ? ElementMult(target, DmgType.Fire) : 1f;
            if (mult <= 0f) yield break;
            // Example: 3.4 s rounds to 3 ticks, 1.13 s apart. A total of 30 deals 10 per tick
            // before the multiplier.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(seconds));
            Net.Effect(target, EffectType.Burn, seconds, 0f);
            bool marked = IsEnemy(target, c.P);
            if (marked) Reactions.SetMark(target, Element.Fire, seconds + 1f);
            var spark = new HitData.DamageTypes { m_fire = 3f };
            yield return null;
            // The opening spark goes through the plain overload: tool tier 77, no multiplier and
            // no enemy-hit report.
            Damage(c.P, target, spark, Vector3.up);
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(seconds / ticks);
                if (c.P == null || target == null || target.IsDead()) yield break;
                // From the second tick on, a marked target stops burning once Reactions no longer
                // reports it burning.
                if (marked && i > 0 && !Reactions.Burning(target)) yield break;
                var dt = new HitData.DamageTypes { m_damage = total / ticks * mult };
                // Sparks land on odd ticks except the last. With 5 ticks, that is ticks 1 and 3.
                if (i % 2 == 1 && i < ticks - 1) dt.m_fire = 3f;
                // This overload reports the hit but applies no multiplier, so mult counts only
                // once.
                Damage(c, target, dt, Vector3.up, 0f, 0f, DmgType.Fire);
            }
        }

        /// <summary>
        /// Ignore, Normal and any other unlisted value count as 1.
        /// </summary>
        public static float ModifierMult(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.Immune: return 0f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                default: return 1f;
            }
        }

        // Damage multiplier against an enemy's own weaknesses and resistances.
        public static float ElementMult(Character target, DmgType type)
        {
            // With UseWeakness off, or on any error, damage is unchanged. Types other than fire,
            // frost and lightning read the spirit modifier.
            if (target == null || GaldrConfig.UseWeakness.Value < 0.5f) return 1f;
            try
            {
                var m = target.GetDamageModifiers();
                HitData.DamageType dt;
                switch (type)
                {
                    case DmgType.Fire: dt = HitData.DamageType.Fire; break;
                    case DmgType.Frost: dt = HitData.DamageType.Frost; break;
                    case DmgType.Lightning: dt = HitData.DamageType.Lightning; break;
                    default: dt = HitData.DamageType.Spirit; break;
                }
                float r = ModifierMult(m.GetModifier(dt));
                if (type == DmgType.Spirit) r = Mathf.Max(1f, r);          // spirit carries no resistance here
                return r;
            }
            catch (Exception) { return 1f; }
        }

        // The galdr entry point for spell damage: against enemies the weakness and reaction
        // multipliers apply first, then the hit is dealt and reported.
        public static void Damage(CastContext c, Character target, float amount, DmgType type,
                                  Vector3 dir, float push = 0f, float stagger = 0f)
        {
            if (c == null || c.P == null || target == null) return;
            bool enemy = IsEnemy(target, c.P);
            if (enemy)
            {
                // Players skip weaknesses but still get the reaction multiplier. Reactions.Before
                // sees the amount before weakness.
                amount *= (target.IsPlayer() ? 1f : ElementMult(target, type)) * Reactions.Before(c, target, amount, type);
            }
            Damage(c.P, target, amount, type, dir, push, stagger);
            // Reports use the amount after multipliers, before armor or the game's own reductions.
            if (enemy) { c.OnEnemyHit(); ArmorSets.OnSpellDamage(c, amount); Chronicle.Hit(c.D, amount); if (!target.IsPlayer()) Stats.OnSpellDamage(c.Id, amount); }
        }

        public static void Damage(CastContext c, Character target, HitData.DamageTypes dt,
                                  Vector3 dir, float push = 0f, float stagger = 0f, DmgType? type = null)
        {
            if (c == null || c.P == null || target == null) return;
            bool enemy = IsEnemy(target, c.P);
            Damage(c.P, target, dt, dir, push, stagger, type);
            // Only the generic m_damage part is reported. Fire or other parts of dt are not
            // counted.
            if (enemy) { c.OnEnemyHit(); ArmorSets.OnSpellDamage(c, dt.m_damage); Chronicle.Hit(c.D, dt.m_damage); if (!target.IsPlayer()) Stats.OnSpellDamage(c.Id, dt.m_damage); }
        }

        // Gear armor, applied the way Valheim's own Player.ApplyArmorDamage applies an enemy's blow.
        public static float ApplyArmor(float dmg, float ac)
        {
            // Example: 40 damage against armor 10 gives 30, since armor is under half the damage.
            // 10 damage against armor 20 gives 10/80 × 10 = 1.25. Both rules give 20 for 40
            // against 20, so the curve has no jump.
            if (ac <= 0f || dmg <= 0f) return dmg;
            float dt = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            if (ac < dmg / 2f) dt = dmg - ac;
            return dt;
        }

        // Another caster's spell damage against a player: resistances, ward bonuses,
        // then a share of body armor.
        public static void ArmorVsMagic(Player p, HitData hit)
        {
            // Self-hits and hits outside the galdr tier range are left alone.
            if (p == null || !IsOurs(hit) || hit.GetAttacker() == (Character)p) return;
            float dmg = hit.m_damage.m_damage;
            if (dmg <= 0f) return;
            var t = TypeOf(hit);
            float mult = 1f;
            if (t.HasValue)
            {
                try
                {
                    var m = p.GetDamageModifiers();
                    HitData.DamageType dt;
                    switch (t.Value)
                    {
                        case DmgType.Fire: dt = HitData.DamageType.Fire; break;
                        case DmgType.Frost: dt = HitData.DamageType.Frost; break;
                        case DmgType.Lightning: dt = HitData.DamageType.Lightning; break;
                        default: dt = HitData.DamageType.Spirit; break;
                    }
                    mult *= ModifierMult(m.GetModifier(dt));
                }
                catch (Exception) { }
            }
            // Ward bonuses apply to untyped hits too, with t null.
            mult *= ArmorSets.WardMult(p, t);
            float ac = 0f;
            // Body armor is scaled by MagicArmor. If reading it fails, no armor applies.
            try { ac = p.GetBodyArmor() * GaldrConfig.MagicArmor.Value; }
            catch { }
            // Only the generic part is reduced. Other damage parts pass through unchanged.
            hit.m_damage.m_damage = ApplyArmor(dmg * mult, ac);
        }

        // Healing bypasses the ally check.
        public static void Heal(Player caster, Character target, float amount)
        {
            if (target == null || target.IsDead() || amount <= 0f) return;
            // Missing health is measured before healing, so the reward counts only health actually
            // restored. Healing 50 with 30 missing credits 30.
            float missing = Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth());
            target.Heal(amount, true);
            // Only healing another player earns the ally reward.
            if (target != caster && target.IsPlayer()) Rewards.OnHealedAlly(Mathf.Min(amount, missing));
        }

        public static Vector3 DirFrom(Vector3 from, Character to)
        {
            var d = to.transform.position - from;
            d.y = 0f;
            // When the positions coincide, world forward is used.
            return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
        }
    }
}
