/*
 * Turns a cast request into spell effects. Cast switches on the spell kind in c.D and hands the
 * context to one handler, whose bool result reports whether the cast went off; a handler that
 * refuses sets MagicController.Refusal and shows a message first, and the five blessing kinds go
 * to Blessings.Cast. Instant effects are applied inside the handler, while timed ones run as
 * coroutines on the MagicController instance, waiting between ticks and stopping once the caster
 * is gone. Visuals go out through Net.Fx tagged with the context's Id, and status effects through
 * Net.Effect. The only shared state is RootedByMe, which root-applying spells write and IceStorm
 * reads to double its strikes.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    public static class SpellCaster
    {
        /// <summary>
        /// Every coroutine in this class is started on this instance, so in Unity they all stop if
        /// that object is disabled or destroyed.
        /// </summary>
        private static MagicController Host => MagicController.Instance;
        /// <summary>
        /// Maps a character to the Time.time at which a root applied by this class ends. Roots from
        /// other sources never appear here. Entries are not removed when they expire, only pruned
        /// inside MarkRooted.
        /// </summary>
        private static readonly Dictionary<Character, float> RootedByMe = new Dictionary<Character, float>();
        /// <summary>The curse's damage over its whole 8 s, per point of power.</summary>
        private const float CurseDot = 1.5f;

        /// <summary>
        /// Returns the handler's result, or false for a kind the switch does not list.
        /// </summary>
        public static bool Cast(CastContext c)
        {
            switch (c.D.Kind)
            {
                // FireBolt has no handler of its own: it is one straight projectile at the
                // configured speed with a 30 m range and no pierce.
                case SpellKind.FireBolt: return Projectile(c, DmgType.Fire, GaldrConfig.ProjectileSpeed.Value, 30f, 1f);
                case SpellKind.Ignite: return Ignite(c);
                case SpellKind.Explosion: return Explosion(c);
                case SpellKind.FireWall: return FireWall(c);
                case SpellKind.Meteor: return Meteor(c);
                case SpellKind.Spark: return Spark(c);
                case SpellKind.Chain: return Chain(c);
                case SpellKind.Blink: return Blink(c);
                case SpellKind.ThunderNova: return ThunderNova(c);
                case SpellKind.ThorsWrath: return ThorsWrath(c);
                case SpellKind.IceShard: return IceShard(c);
                case SpellKind.FrostCone: return FrostCone(c);
                case SpellKind.Freeze: return Freeze(c);
                case SpellKind.IceArmor: return IceArmor(c);
                case SpellKind.EternalWinter: return EternalWinter(c);
                case SpellKind.Curse: return Curse(c);
                case SpellKind.Drain: return Drain(c);
                case SpellKind.Fear: return Fear(c);
                case SpellKind.SummonDraugr: return SummonDraugr(c);
                case SpellKind.HelGate: return HelGate(c);
                case SpellKind.Heal: return Heal(c);
                case SpellKind.Regen: return Regen(c);
                case SpellKind.Ward: return Ward(c);
                case SpellKind.Cleanse: return Cleanse(c);
                case SpellKind.Resurrect: return Resurrect(c);
                case SpellKind.FireStorm: return FireStorm(c);
                case SpellKind.IceStorm: return IceStorm(c);
                case SpellKind.HelChains: return HelChains(c);
                case SpellKind.SoulHarvest: return SoulHarvest(c);
                case SpellKind.Phoenix: return Phoenix(c);
                case SpellKind.BlessFire:
                case SpellKind.BlessLightning:
                case SpellKind.BlessIce:
                case SpellKind.BlessDark:
                case SpellKind.BlessLife:
                    return Blessings.Cast(c);
            }
            // An unlisted kind fails silently, without setting Refusal or showing a message.
            return false;
        }

        /// <summary>
        /// Sets the refusal key before the message and returns false, so a handler can end with
        /// "return NoTarget()".
        /// </summary>
        private static bool NoTarget()
        {
            MagicController.Refusal = "log.no_target";
            MagicController.Msg(Lang.T("spellcaster.no_target"));
            return false;
        }

        /// <summary>
        /// Builds a new predicate on each call that captures the context, so c.P is read when the
        /// predicate runs, not when it is built. It is internal so code outside this class can
        /// reuse it.
        /// </summary>
        internal static System.Func<Character, bool> Enemy(CastContext c)
            => (x) => Combat.IsEnemy(x, c.P);

        private static System.Func<Character, bool> Ally(CastContext c)
            => (x) => Combat.IsAlly(x, c.P);

        /// <summary>
        /// Excludes the caster, so AllyOrSelf falls back to the caster only when no other ally is
        /// under the aim.
        /// </summary>
        private static System.Func<Character, bool> OtherAlly(CastContext c)
            => (x) => x != c.P && Combat.IsAlly(x, c.P);

        /// <summary>
        /// Casts a ray from 2 m above p, straight down for 30 m (reaching 28 m below p), ignoring
        /// triggers. The mask -5 clears only bit 2, so layer 2 is skipped. If nothing is hit, p
        /// comes back unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var hit, 30f, -5,
                                QueryTriggerInteraction.Ignore))
                return hit.point;
            return p;
        }

        private static Vector3 AimPoint(CastContext c, float range)
        {
            // The out value from Combat.Aim is discarded; only the point is used.
            return Combat.Aim(c.P, range, out _);
        }

        /// <summary>
        /// Keeps ground-targeted spells from landing at the caster's feet. If the horizontal
        /// distance to the aim point is below minDist, the point is moved out to exactly minDist.
        /// Example: aiming 2 m ahead with minDist 6 gives a point 6 m away, grounded from 4 m above
        /// that spot. Height is ignored when measuring.
        /// </summary>
        private static Vector3 AimPoint(CastContext c, float range, float minDist)
        {
            var target = AimPoint(c, range);
            var origin = c.P.transform.position;
            var flat = target - origin;
            flat.y = 0f;
            if (flat.magnitude >= minDist) return target;
            var dir = Combat.FlatForward(c.P);
            // The aim direction replaces the facing only if it is longer than 0.1 m (so
            // normalizing is meaningful) and within roughly 72 degrees of the facing (dot above
            // 0.3). Otherwise the point is pushed straight along the facing.
            if (flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, dir) > 0.3f) dir = flat.normalized;
            return Ground(origin + dir * minDist + Vector3.up * 2f);
        }

        private static bool IsRootedByMe(Character x)
        {
            // An entry counts only while its stored end time is still in the future; expired
            // entries read as false even before they are pruned.
            return x != null && RootedByMe.TryGetValue(x, out var until) && until > Time.time;
        }

        /// <summary>
        /// Replaces any earlier end time rather than extending it, so a 1.5 s root applied during a
        /// 5 s one leaves the shorter time recorded.
        /// </summary>
        private static void MarkRooted(Character x, float duration)
        {
            if (x == null) return;
            RootedByMe[x] = Time.time + duration;
            // Pruning runs only once the map holds more than 64 entries. It drops destroyed
            // characters (which compare equal to null in Unity) and expired roots. The keys are
            // gathered into a list first because a Dictionary cannot be changed while it is being
            // enumerated.
            if (RootedByMe.Count > 64)
            {
                var stale = new List<Character>();
                foreach (var pair in RootedByMe)
                    if (pair.Key == null || pair.Value < Time.time) stale.Add(pair.Key);
                foreach (var s in stale) RootedByMe.Remove(s);
            }
        }

        /// <summary>
        /// Splits total into equal ticks spaced duration / ticks apart. The first tick lands one
        /// step after the start, not at cast time. Example: 12 over 8 s in 8 ticks deals 1.5 each
        /// second.
        /// </summary>
        private static IEnumerator Dot(CastContext c, Character target, DmgType type, float total,
                                       float duration, int ticks)
        {
            float step = duration / ticks;
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(step);
                // The check comes after each wait, so a target that dies or a caster who leaves
                // ends the damage over time early, and the remaining ticks are lost.
                if (target == null || target.IsDead() || c.P == null) yield break;
                Combat.Damage(c, target, total / ticks, type, Vector3.up);
            }
        }

        // ------------------------------------------------------------- shared

        private static bool IceShard(CastContext c)
        {
            // Shards fly 15% faster than the configured projectile speed.
            float speed = GaldrConfig.ProjectileSpeed.Value * 1.15f;
            // Without the trick, one full-power shard is fired that pierces up to the value 4.
            // With the trick, three shards are fired at -9, 0 and +9 degrees of yaw, each with its
            // own context at half power, so all three hitting totals 1.5 times the power.
            if (!Tricks.Has(SpellKind.IceShard)) return Projectile(c, DmgType.Frost, speed, 30f, 0.85f, 0f, 4);
            for (int k = -1; k <= 1; k++)
                Projectile(new CastContext { P = c.P, D = c.D, Power = c.Power * 0.5f },
                           DmgType.Frost, speed, 30f, 0.85f, k * 9f, 4);
            return true;
        }

        /// <summary>
        /// Aims from the eye toward the aim point and spawns 0.6 m ahead of the eye. It sends the
        /// visual and creates a separate ProjectileLogic object, which handles flight and hits. It
        /// always returns true.
        /// </summary>
        private static bool Projectile(CastContext c, DmgType type, float speed, float range,
                                       float slowFactor, float yaw = 0f, int pierce = 0)
        {
            var eye = Combat.Eye(c.P);
            var dir = (AimPoint(c, range) - eye).normalized;
            // This fallback covers an aim point that coincides with the eye, where normalizing
            // yields a zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = c.P.transform.forward;
            // The yaw turns the direction about the world vertical axis; spread shots use it.
            if (Mathf.Abs(yaw) > 0.01f) dir = Quaternion.AngleAxis(yaw, Vector3.up) * dir;
            var origin = eye + dir * 0.6f;
            // The random id is passed both to the visual and to the logic component, tying the two
            // together. Unity's integer Random.Range excludes its maximum, so the id is never 0.
            int id = Random.Range(1, int.MaxValue);
            Net.Fx(FxType.Projectile, c.Id, origin, dir, speed, range, 0f, c.P, id);
            var go = new GameObject("GaldrProjectileLogic");
            var p = go.AddComponent<ProjectileLogic>();
            p.Init(c, id, origin, dir, speed, range, type, slowFactor, pierce);
            return true;
        }

        // --------------------------------------------------------------- fire

        private static bool Ignite(CastContext c)
        {
            // Applies a 6 s burn at full power to the aimed enemy, then starts a single spread
            // attempt alongside it.
            var target = Combat.AimTarget(c.P, 30f, Enemy(c), 6f);
            if (target == null) return NoTarget();
            Net.Fx(FxType.Bolt, c.Id, Combat.Hand(c.P), target.GetCenterPoint());
            Host.StartCoroutine(Combat.Burn(c, target, c.Power, 6f));
            Host.StartCoroutine(IgniteSpread(c, target));
            return true;
        }

        /// <summary>
        /// Follows the burning target's position every 0.25 s for up to 3 s. If the target dies or
        /// is destroyed earlier, its last known position is used at once. The nearest other enemy
        /// strictly within 5 m of that spot then gets a 4 s burn at half power. The spread happens
        /// only once and does not continue from the new target.
        /// </summary>
        private static IEnumerator IgniteSpread(CastContext c, Character t)
        {
            var at = t.transform.position;
            for (float w = 0f; w < 3f; w += 0.25f)
            {
                if (t == null || t.IsDead()) break;
                at = t.transform.position;
                yield return new WaitForSeconds(0.25f);
            }
            // If the caster is gone, there is no spread.
            if (c.P == null) yield break;
            Character next = null;
            // Starting best at the search radius means only enemies strictly closer than 5 m can
            // be chosen.
            float best = 5f;
            foreach (var x in Combat.InRadius(at, 5f, Enemy(c)))
            {
                if (x == t) continue;
                float d = Vector3.Distance(x.transform.position, at);
                if (d < best) { best = d; next = x; }
            }
            if (next == null) yield break;
            Net.Fx(FxType.Bolt, c.Id, at + Vector3.up, next.GetCenterPoint());
            Host.StartCoroutine(Combat.Burn(c, next, c.Power * 0.5f, 4f));
        }

        private static bool Explosion(CastContext c)
        {
            // The blast lands at least 6 m away and hits every enemy within 4 m. The trick adds a
            // 4 s burn at 30% of the power to each one hit.
            var p = AimPoint(c, 40f, 6f);
            bool sticky = Tricks.Has(SpellKind.Explosion);
            foreach (var x in Combat.InRadius(p, 4f, Enemy(c)))
            {
                Combat.Damage(c, x, c.Power, DmgType.Fire, Combat.DirFrom(p, x), 160f, 3f);
                if (sticky) Host.StartCoroutine(Combat.Burn(c, x, c.Power * 0.3f, 4f));
            }
            Net.Fx(FxType.Burst, c.Id, p, Vector3.zero, 4f, 0.6f);
            return true;
        }

        private static bool FireWall(CastContext c)
        {
            // The wall is centred at least 4 m out on the ground. Its length runs along axis,
            // which is horizontal because it is a cross product with up and so lies perpendicular
            // to the facing.
            var center = Ground(AimPoint(c, 20f, 4f));
            var fwd = Combat.FlatForward(c.P);
            var axis = Vector3.Cross(Vector3.up, fwd).normalized;
            Net.Fx(FxType.Wall, c.Id, center, axis, 8f, 6f);
            Host.StartCoroutine(FireWallRoutine(c, center, axis, fwd));
            return true;
        }

        /// <summary>
        /// Ticks 12 times, every 0.5 s, for 6 s. Candidates come from a 5 m circle and are then
        /// kept only inside a box 8 m long (4 m either side along axis) and 2.4 m thick along fwd.
        /// The box corners sit about 4.18 m from the centre, so the circle covers them. An enemy
        /// that stays inside takes half the power each tick, up to 6 times the power in total.
        /// </summary>
        private static IEnumerator FireWallRoutine(CastContext c, Vector3 center, Vector3 axis, Vector3 fwd)
        {
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null) yield break;
                foreach (var x in Combat.InRadius(center, 5f, Enemy(c)))
                {
                    var rel = x.transform.position - center;
                    if (Mathf.Abs(Vector3.Dot(rel, axis)) <= 4f && Mathf.Abs(Vector3.Dot(rel, fwd)) <= 1.2f)
                        Combat.Damage(c, x, c.Power * 0.5f, DmgType.Fire, fwd);
                }
            }
        }

        private static bool Meteor(CastContext c)
        {
            // The main meteor lands at least 10 m out and hits a 6 m radius at full power.
            var point = Ground(AimPoint(c, 40f, 10f));
            Net.Fx(FxType.Meteor, c.Id, point, Vector3.zero, 1.5f, 6f);
            Host.StartCoroutine(MeteorRoutine(c, point, 6f, 1f));
            // The trick adds two smaller meteors 6 m to either side and 2 m further forward. Each
            // hits a 4 m radius at half multiplier, with sides set by the caster's facing at cast
            // time.
            if (Tricks.Has(SpellKind.Meteor))
            {
                var side = Vector3.Cross(Vector3.up, Combat.FlatForward(c.P)).normalized;
                foreach (float s in new[] { -1f, 1f })
                {
                    var p = Ground(point + side * 6f * s + Combat.FlatForward(c.P) * 2f);
                    Net.Fx(FxType.Meteor, c.Id, p, Vector3.zero, 1.5f, 4f);
                    Host.StartCoroutine(MeteorRoutine(c, p, 4f, 0.5f));
                }
            }
            return true;
        }

        /// <summary>
        /// Waits 1.5 s before impact. mult scales the damage, the 260 push value and the follow-up
        /// burn (20% of power per unit of mult).
        /// </summary>
        private static IEnumerator MeteorRoutine(CastContext c, Vector3 point, float radius, float mult)
        {
            yield return new WaitForSeconds(1.5f);
            if (c.P == null) yield break;
            foreach (var x in Combat.InRadius(point, radius, Enemy(c)))
            {
                Combat.Damage(c, x, c.Power * mult, DmgType.Fire, Combat.DirFrom(point, x), 260f * mult, 4f);
                Host.StartCoroutine(Combat.Burn(c, x, c.Power * 0.2f * mult, 5f));
            }
        }

        // ---------------------------------------------------------- lightning

        private static bool Spark(CastContext c)
        {
            // Hits the aimed enemy at full power. Then, sorted by distance from its centre, up to
            // two other enemies within 5 m take half power each. All of this happens instantly.
            var target = Combat.AimTarget(c.P, 20f, Enemy(c), 6f);
            if (target == null) return NoTarget();
            Net.Fx(FxType.Bolt, c.Id, Combat.Hand(c.P), target.GetCenterPoint());
            Combat.Damage(c, target, c.Power, DmgType.Lightning, Combat.DirFrom(c.P.transform.position, target), 0f, 2f);
            var from = target.GetCenterPoint();
            var rest = Combat.InRadius(from, 5f, Enemy(c));
            rest.Remove(target);
            rest.Sort((a, b) => Vector3.Distance(a.GetCenterPoint(), from).CompareTo(Vector3.Distance(b.GetCenterPoint(), from)));
            for (int i = 0; i < rest.Count && i < 2; i++)
            {
                Net.Fx(FxType.Bolt, c.Id, from, rest[i].GetCenterPoint());
                Combat.Damage(c, rest[i], c.Power * 0.5f, DmgType.Lightning, Combat.DirFrom(from, rest[i]));
            }
            return true;
        }

        private static bool Chain(CastContext c)
        {
            var first = Combat.AimTarget(c.P, 20f, Enemy(c), 6f);
            if (first == null) return NoTarget();
            Host.StartCoroutine(ChainRoutine(c, first));
            return true;
        }

        /// <summary>
        /// Jumps up to 3 times, or 5 with the trick. Damage falls by a factor of 0.8 per jump, or
        /// 0.85 with the trick. Example at power 100 without the trick: 100, 80, 64; with it: 100,
        /// 85, 72.25, about 61.4 and 52.2. Each jump goes to the nearest enemy within 8 m of the
        /// current one that has not already been hit, 0.09 s later.
        /// </summary>
        private static IEnumerator ChainRoutine(CastContext c, Character cur)
        {
            var hit = new List<Character>();
            var from = Combat.Hand(c.P);
            float dmg = c.Power;
            bool branch = Tricks.Has(SpellKind.Chain);
            int jumps = branch ? 5 : 3;
            for (int i = 0; i < jumps && cur != null; i++)
            {
                if (c.P == null) yield break;
                // A target that died before its turn still uses up a jump and serves as the source
                // for the next one, but takes no damage.
                if (!cur.IsDead())
                {
                    Net.Fx(FxType.Bolt, c.Id, from, cur.GetCenterPoint());
                    Combat.Damage(c, cur, dmg, DmgType.Lightning, Combat.DirFrom(from, cur), 0f, 3f);
                }
                hit.Add(cur);
                from = cur.GetCenterPoint();
                dmg *= branch ? 0.85f : 0.8f;
                Character next = null;
                float best = 8f;
                foreach (var x in Combat.InRadius(from, 8f, Enemy(c)))
                {
                    // The hit list stops the bolt from bouncing back to anyone it already struck.
                    if (hit.Contains(x)) continue;
                    float d = Vector3.Distance(x.GetCenterPoint(), from);
                    if (d < best) { best = d; next = x; }
                }
                cur = next;
                if (cur != null) yield return new WaitForSeconds(0.09f);
            }
        }

        private static bool Blink(CastContext c)
        {
            // Power is used here as the blink distance in metres along the aim ray from the eye.
            float distance = c.Power;
            var eye = Combat.Eye(c.P);
            var dir = Combat.AimRay(c.P).direction;
            float cap = distance;
            // RaycastAll returns hits in no particular order, so every hit is checked to find the
            // nearest blocker. Hits on the caster's own colliders are skipped, and the stop point
            // is held 0.8 m short of the blocker, never below zero.
            foreach (var h in Physics.RaycastAll(eye, dir, distance, -5, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.GetComponentInParent<Character>() == c.P) continue;
                if (h.distance - 0.8f < cap) cap = Mathf.Max(0f, h.distance - 0.8f);
            }
            var target = Ground(eye + dir * cap);
            var prev = c.P.transform.position;
            // Refuses when the grounded landing point is less than 1 m from the caster's feet,
            // such as when a wall is directly in front.
            if (Vector3.Distance(target, prev) < 1f)
            {
                MagicController.Refusal = "log.no_room";
                MagicController.Msg(Lang.T("spellcaster.nowhere_to_go"));
                return false;
            }
            // Both the transform and the rigidbody are moved, and velocity is zeroed, so the body
            // neither snaps back nor carries its old momentum.
            c.P.transform.position = target;
            var body = c.P.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = target;
                body.linearVelocity = Vector3.zero;
            }
            Net.Fx(FxType.Blink, c.Id, prev + Vector3.up, target + Vector3.up);
            return true;
        }

        private static bool ThunderNova(CastContext c)
        {
            // An instant ring around the caster's feet that hits every enemy within 5 m at full
            // power, each with its own bolt visual.
            var center = c.P.transform.position;
            foreach (var x in Combat.InRadius(center, 5f, Enemy(c)))
            {
                Combat.Damage(c, x, c.Power, DmgType.Lightning, Combat.DirFrom(center, x), 140f, 5f);
                Net.Fx(FxType.Bolt, c.Id, center + Vector3.up * 1.2f, x.GetCenterPoint());
            }
            Net.Fx(FxType.Burst, c.Id, center + Vector3.up * 0.6f, Vector3.zero, 5f, 0.5f);
            return true;
        }

        private static bool ThorsWrath(CastContext c)
        {
            Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 15f, 4f, 0f, c.P);
            Host.StartCoroutine(ThorsRoutine(c));
            return true;
        }

        /// <summary>
        /// Makes six strikes 2/3 s apart, the first one immediately, for 4 s in total. Each strike
        /// hits a random enemy within 15 m of the caster's current position for full power. The
        /// bolt visual starts 20 m above the target, with up to 2 m of horizontal jitter. When no
        /// enemy is in range, that strike is skipped but the wait still runs.
        /// </summary>
        private static IEnumerator ThorsRoutine(CastContext c)
        {
            for (int i = 0; i < 6; i++)
            {
                if (c.P == null) yield break;
                var targets = Combat.InRadius(c.P.transform.position, 15f, Enemy(c));
                if (targets.Count > 0)
                {
                    var t = targets[Random.Range(0, targets.Count)];
                    var from = t.transform.position + new Vector3(Random.Range(-2f, 2f), 20f, Random.Range(-2f, 2f));
                    Net.Fx(FxType.Bolt, c.Id, from, t.GetCenterPoint());
                    Combat.Damage(c, t, c.Power, DmgType.Lightning, Vector3.down, 10f, 2f);
                }
                yield return new WaitForSeconds(1f / 1.5f);
            }
        }

        // --------------------------------------------------------------- frost

        private static bool FrostCone(CastContext c)
        {
            // Hits enemies within 6 m and within 40 degrees of the horizontal facing, an 80 degree
            // cone. Enemies within 0.1 m horizontally are always included, since their angle is
            // undefined.
            var o = c.P.transform.position;
            var fwd = Combat.FlatForward(c.P);
            foreach (var x in Combat.InRadius(o, 6f, Enemy(c)))
            {
                var to = x.transform.position - o;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > 40f) continue;
                // The chilled state is read before this hit is applied, so it reflects the enemy
                // as it was before the cone. A chilled non-boss is also rooted for 1.5 s, recorded
                // in RootedByMe, and marked Frozen for 2.5 s.
                bool chilled = Reactions.Chilled(x);
                Combat.Damage(c, x, c.Power, DmgType.Frost, fwd);
                Net.Effect(x, EffectType.Slow, 4f, 0.6f);
                if (chilled && !x.IsBoss())
                {
                    Net.Effect(x, EffectType.Root, 1.5f, 0f);
                    MarkRooted(x, 1.5f);
                    Reactions.SetMark(x, Reactions.Frozen, 2.5f);
                }
            }
            Net.Fx(FxType.Burst, c.Id, o + Vector3.up + fwd * 3f, Vector3.zero, 3f, 0.5f);
            return true;
        }

        private static bool Freeze(CastContext c)
        {
            // Power is used here as a duration in seconds. Bosses are slowed at strength 0.5
            // instead of rooted, but every target still gets the Frozen and Ice marks for 1 s
            // longer than that duration.
            var t = Combat.AimTarget(c.P, 25f, Enemy(c), 6f);
            if (t == null) return NoTarget();
            if (t.IsBoss()) Net.Effect(t, EffectType.Slow, c.Power, 0.5f);
            else { Net.Effect(t, EffectType.Root, c.Power, 0f); MarkRooted(t, c.Power); }
            Reactions.SetMark(t, Reactions.Frozen, c.Power + 1f);
            Reactions.SetMark(t, Element.Ice, c.Power + 1f);
            // The trick roots each other non-boss enemy within 4 m of the target for half the
            // duration.
            if (Tricks.Has(SpellKind.Freeze))
            {
                foreach (var x in Combat.InRadius(t.transform.position, 4f, Enemy(c)))
                {
                    if (x == t || x.IsBoss()) continue;
                    Net.Effect(x, EffectType.Root, c.Power * 0.5f, 0f);
                    MarkRooted(x, c.Power * 0.5f);
                    Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.4f, c.Power * 0.5f, 0f, x);
                }
            }
            // No damage is dealt, and OnEnemyHit is called once for the main target only.
            c.OnEnemyHit();
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.6f, c.Power, 0f, t);
            return true;
        }

        private static bool IceArmor(CastContext c)
        {
            // Gives the caster a 10 s ShieldSlow effect whose strength is the power.
            Net.Effect(c.P, EffectType.ShieldSlow, 10f, c.Power);
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 2.2f, 10f, 0f, c.P);
            return true;
        }

        private static bool EternalWinter(CastContext c)
        {
            Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 10f, 8f, 0f, c.P);
            Host.StartCoroutine(WinterRoutine(c));
            return true;
        }

        /// <summary>
        /// Ticks 16 times, every 0.5 s, for 8 s, centred on the caster's current position, so the
        /// zone follows them. It stops if the caster dies. Each tick deals half the power and
        /// refreshes a 1 s slow at strength 0.5.
        /// </summary>
        private static IEnumerator WinterRoutine(CastContext c)
        {
            for (int i = 0; i < 16; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null || c.P.IsDead()) yield break;
                foreach (var x in Combat.InRadius(c.P.transform.position, 10f, Enemy(c)))
                {
                    Combat.Damage(c, x, c.Power * 0.5f, DmgType.Frost, Vector3.up);
                    Net.Effect(x, EffectType.Slow, 1f, 0.5f);
                }
            }
        }

        // --------------------------------------------------------------- dark

        private static bool Curse(CastContext c)
        {
            var t = Combat.AimTarget(c.P, 25f, Enemy(c), 6f);
            if (t == null) return NoTarget();
            // Example: power 40 with a progression multiplier of 1 gives a total of 60, dealt as
            // eight 7.5 ticks over 8 s. Enemies within 5 m of the target get half the total and
            // half the curse strength (power / 200).
            float total = c.Power * CurseDot * Progression.DamageMult(c.D);
            Net.Effect(t, EffectType.Curse, 8f, c.Power / 100f);
            Host.StartCoroutine(Dot(c, t, DmgType.Spirit, total, 8f, 8));
            c.OnEnemyHit();
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.5f, 8f, 0f, t);
            foreach (var x in Combat.InRadius(t.transform.position, 5f, Enemy(c)))
            {
                if (x == t) continue;
                Net.Effect(x, EffectType.Curse, 8f, c.Power / 200f);
                Host.StartCoroutine(Dot(c, x, DmgType.Spirit, total * 0.5f, 8f, 8));
                Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.1f, 8f, 0f, x);
            }
            return true;
        }

        private static bool Drain(CastContext c)
        {
            var t = Combat.AimTarget(c.P, 20f, Enemy(c), 6f);
            if (t == null) return NoTarget();
            // The beam visual lasts 3 s, matching the drain's six 0.5 s ticks.
            Net.Fx(FxType.Beam, c.Id, Vector3.zero, Vector3.zero, 0f, 3f, 0f, c.P, 0, t);
            Host.StartCoroutine(DrainRoutine(c, t));
            return true;
        }

        /// <summary>
        /// Stops as soon as either side dies or their distance exceeds 25 m, which leaves some room
        /// beyond the 20 m cast range. The heal is 40% of the nominal tick amount, or 80% with the
        /// trick; the damage actually dealt is not used.
        /// </summary>
        private static IEnumerator DrainRoutine(CastContext c, Character t)
        {
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null || c.P.IsDead() || t == null || t.IsDead()) yield break;
                if (Vector3.Distance(c.P.transform.position, t.transform.position) > 25f) yield break;
                float drained = c.Power * 0.5f;
                Combat.Damage(c, t, drained, DmgType.Spirit, Combat.DirFrom(c.P.transform.position, t));
                Combat.Heal(c.P, c.P, drained * (Tricks.Has(SpellKind.Drain) ? 0.8f : 0.4f));
            }
        }

        /// <summary>
        /// Skips bosses entirely. Deals a flat 1 damage whatever the power, passing the large
        /// values 300 and 20 to Combat.Damage. Power sets the slow duration, at strength 0.3.
        /// </summary>
        private static bool Fear(CastContext c)
        {
            var o = c.P.transform.position;
            foreach (var x in Combat.InRadius(o, 6f, Enemy(c)))
            {
                if (x.IsBoss()) continue;
                Combat.Damage(c, x, 1f, DmgType.Lightning, Combat.DirFrom(o, x), 300f, 20f);
                Net.Effect(x, EffectType.Slow, c.Power, 0.3f);
            }
            Net.Fx(FxType.Burst, c.Id, o + Vector3.up, Vector3.zero, 6f, 0.6f);
            return true;
        }

        private static bool SummonDraugr(CastContext c)
        {
            // Unlike the other ground spells, there is no minimum distance, so the summon can
            // appear at the caster's feet.
            var point = Ground(AimPoint(c, 10f));
            var spawned = Summons.Spawn(c.P, new[] { "Draugr", "Skeleton" }, point, c.Power, 30f);
            // Only a null return from Summons.Spawn counts as failure and refuses the cast.
            if (spawned == null)
            {
                MagicController.Refusal = "log.failed";
                MagicController.Msg(Lang.T("spellcaster.the_summoning_failed"));
                return false;
            }
            Net.Fx(FxType.Burst, c.Id, point + Vector3.up, Vector3.zero, 2f, 0.7f);
            return true;
        }

        private static bool HelGate(CastContext c)
        {
            // The gate sits at least 6 m out on the ground and affects an 8 m radius.
            var point = Ground(AimPoint(c, 15f, 6f));
            Net.Fx(FxType.Zone, c.Id, point, Vector3.zero, 8f, 10f);
            // Three skeletons to start.
            for (int k = 0; k < 3; k++)
            {
                // Places the three skeletons 2 m from the centre at 0, 120 and 240 degrees. Their
                // spawn results are ignored, so the gate succeeds even if none appear.
                float a = k * Mathf.PI * 2f / 3f;
                var p = Ground(point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2f);
                Summons.Spawn(c.P, new[] { "Skeleton_Friendly", "Skeleton" }, p, 0f, 20f);
            }
            Host.StartCoroutine(HelGateRoutine(c, point));
            return true;
        }

        /// <summary>
        /// Ticks once a second for 10 s at a fixed point. Each tick takes a share of max health,
        /// with power read as a percent and bosses scaled by the configured factor. Example: max
        /// health 500, power 2 and factor 0.25 gives 500 × 2 / 100 × 0.25 = 2.5 per tick.
        /// </summary>
        private static IEnumerator HelGateRoutine(CastContext c, Vector3 point)
        {
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSeconds(1f);
                if (c.P == null) yield break;
                foreach (var x in Combat.InRadius(point, 8f, Enemy(c)))
                {
                    float boss = x.IsBoss() ? GaldrConfig.BossPercentMult.Value : 1f;
                    float pct = x.GetMaxHealth() * c.Power / 100f * boss;
                    Combat.Damage(c, x, pct, DmgType.Spirit, Vector3.up);
                }
            }
        }

        // -------------------------------------------------------------- life

        private static Character AllyOrSelf(CastContext c)
        {
            // Searches within 30 m, passing 0 as the last argument where hostile spells pass 6.
            var t = Combat.AimTarget(c.P, 30f, OtherAlly(c), 0f);
            return t != null ? t : c.P;
        }

        private static bool Heal(CastContext c)
        {
            var t = AllyOrSelf(c);
            Combat.Heal(c.P, t, c.Power);
            bool wide = Tricks.Has(SpellKind.Heal);
            // The main target gets the full power. Others within 4 m get half, or with the trick,
            // those within 8 m get the full power.
            foreach (var x in Combat.InRadius(t.transform.position, wide ? 8f : 4f, Ally(c)))
            {
                if (x == t) continue;
                Combat.Heal(c.P, x, wide ? c.Power : c.Power * 0.5f);
            }
            Net.Fx(FxType.Burst, c.Id, t.GetCenterPoint(), Vector3.zero, 1.2f, 0.5f);
            return true;
        }

        private static bool Regen(CastContext c)
        {
            // The ally list is taken once at cast time: allies who walk away keep healing, and
            // those who arrive later get nothing.
            var allies = Combat.InRadius(c.P.transform.position, 5f, Ally(c));
            foreach (var x in allies)
                Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.4f, 10f, 0f, x);
            Host.StartCoroutine(RegenRoutine(c, allies));
            return true;
        }

        /// <summary>
        /// Heals one tenth of the power each second for 10 s, so each ally gets the full power in
        /// total unless the caster is destroyed first.
        /// </summary>
        private static IEnumerator RegenRoutine(CastContext c, List<Character> allies)
        {
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSeconds(1f);
                if (c.P == null) yield break;
                foreach (var x in allies) Combat.Heal(c.P, x, c.Power / 10f);
            }
        }

        private static bool Ward(CastContext c)
        {
            var t = AllyOrSelf(c);
            // Shields the aimed ally, or the caster, for 8 s with the power as the shield value.
            Net.Effect(t, EffectType.Shield, 8f, c.Power);
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 2f, 8f, 0f, t);
            return true;
        }

        private static bool Cleanse(CastContext c)
        {
            // Every ally within 8 m of the caster is cleansed and then healed for the full power.
            foreach (var x in Combat.InRadius(c.P.transform.position, 8f, Ally(c)))
            {
                Net.Effect(x, EffectType.Cleanse, 0f, 0f);
                Combat.Heal(c.P, x, c.Power);
            }
            Net.Fx(FxType.Burst, c.Id, c.P.GetCenterPoint(), Vector3.zero, 8f, 0.6f);
            return true;
        }

        private static bool Resurrect(CastContext c)
        {
            var t = AllyOrSelf(c);
            // Grants a 20 s DeathSave whose value is the power divided by 100.
            Net.Effect(t, EffectType.DeathSave, 20f, c.Power / 100f);
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.8f, 20f, 0f, t);
            return true;
        }

        // ---------------------------------------------------------- ultimate

        private static bool FireStorm(CastContext c)
        {
            // The storm starts 2 m ahead of the caster and drifts along the facing at 3 m/s. Its
            // path is fixed at cast time.
            var fwd = Combat.FlatForward(c.P);
            var origin = c.P.transform.position + fwd * 2f;
            var vel = fwd * 3f;
            Net.Fx(FxType.Vortex, c.Id, origin, vel, 3f, 6f);
            Host.StartCoroutine(FireStormRoutine(c, origin, vel));
            return true;
        }

        private static IEnumerator FireStormRoutine(CastContext c, Vector3 start, Vector3 vel)
        {
            // The loop starts at 1, so the first tick is already 1.5 m along the path. By tick 12,
            // at 6 s, the centre is 18 m past the start, or 20 m from the caster. Each tick hits
            // enemies within 3.5 m with one combined hit of half power as fire plus half power as
            // lightning.
            for (int i = 1; i <= 12; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null) yield break;
                var center = start + vel * (i * 0.5f);
                foreach (var x in Combat.InRadius(center, 3.5f, Enemy(c)))
                {
                    var types = new HitData.DamageTypes();
                    Combat.Add(ref types, DmgType.Fire, c.Power * 0.5f);
                    Combat.Add(ref types, DmgType.Lightning, c.Power * 0.5f);
                    Combat.Damage(c, x, types, vel, 5f);
                }
            }
        }

        private static bool IceStorm(CastContext c)
        {
            // The zone stays at the caster's position at cast time; it does not follow them.
            var center = c.P.transform.position;
            Net.Fx(FxType.Zone, c.Id, center, Vector3.zero, 10f, 8f);
            Host.StartCoroutine(IceStormRoutine(c, center));
            return true;
        }

        /// <summary>
        /// Ticks once a second for 8 s. Every enemy within 10 m is slowed for 1.2 s, then one
        /// random enemy is struck for the full power. The strike is doubled if the enemy is under a
        /// root from this class (FrostCone, Freeze or HelChains) that has not yet expired.
        /// </summary>
        private static IEnumerator IceStormRoutine(CastContext c, Vector3 center)
        {
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSeconds(1f);
                if (c.P == null) yield break;
                var inRange = Combat.InRadius(center, 10f, Enemy(c));
                foreach (var x in inRange) Net.Effect(x, EffectType.Slow, 1.2f, 0.6f);
                if (inRange.Count == 0) continue;
                var t = inRange[Random.Range(0, inRange.Count)];
                float boost = IsRootedByMe(t) ? 2f : 1f;
                Net.Fx(FxType.Bolt, c.Id, t.transform.position + Vector3.up * 15f, t.GetCenterPoint());
                Combat.Damage(c, t, c.Power * boost, DmgType.Lightning, Vector3.down);
            }
        }

        private static bool HelChains(CastContext c)
        {
            var pos = c.P.transform.position;
            var nearby = Combat.InRadius(pos, 12f, Enemy(c));
            if (nearby.Count == 0) return NoTarget();
            // Only the five enemies nearest the caster within 12 m are chained. Non-bosses are
            // rooted for 3 s and recorded; bosses are slowed instead.
            nearby.Sort((a, b) => Vector3.Distance(a.transform.position, pos).CompareTo(Vector3.Distance(b.transform.position, pos)));
            if (nearby.Count > 5) nearby.RemoveRange(5, nearby.Count - 5);
            foreach (var x in nearby)
            {
                if (x.IsBoss()) Net.Effect(x, EffectType.Slow, 3f, 0.5f);
                else
                {
                    Net.Effect(x, EffectType.Root, 3f, 0f);
                    MarkRooted(x, 3f);
                }
                Net.Fx(FxType.Beam, c.Id, Vector3.zero, Vector3.zero, 0f, 3f, 0f, c.P, 0, x);
            }
            Host.StartCoroutine(ChainsRoutine(c, nearby));
            return true;
        }

        /// <summary>
        /// Ticks six times, every 0.5 s, for 3 s, and stops if the caster dies. Each living chained
        /// enemy within 15 m takes half the power. The caster heals a third of the summed nominal
        /// amount. Example: power 30 and three enemies in reach gives 15 each, 45 summed and a heal
        /// of 15 per tick.
        /// </summary>
        private static IEnumerator ChainsRoutine(CastContext c, List<Character> list)
        {
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null || c.P.IsDead()) yield break;
                float healed = 0f;
                foreach (var x in list)
                {
                    if (x == null || x.IsDead()) continue;
                    if (Vector3.Distance(x.transform.position, c.P.transform.position) > 15f) continue;
                    float amt = c.Power * 0.5f;
                    Combat.Damage(c, x, amt, DmgType.Spirit, Combat.DirFrom(x.transform.position, c.P) * -1f);
                    healed += amt;
                }
                if (healed > 0f) Combat.Heal(c.P, c.P, healed / 3f);
            }
        }

        private static bool SoulHarvest(CastContext c)
        {
            // Sends a single Harvest visual attached to the caster, carrying 15, 12 and power /
            // 100. This method applies no damage or effect itself and always succeeds.
            Net.Fx(FxType.Harvest, c.Id, c.P.transform.position, Vector3.zero, 15f, 12f, c.Power / 100f, c.P);
            return true;
        }

        private static bool Phoenix(CastContext c)
        {
            // Grants the caster a 10 s DeathSave with value 0.5, alongside a 4 m zone visual that
            // follows the caster.
            Net.Effect(c.P, EffectType.DeathSave, 10f, 0.5f);
            Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 4f, 10f, 0f, c.P);
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 3f, 10f, 0f, c.P);
            Host.StartCoroutine(PhoenixRoutine(c));
            return true;
        }

        /// <summary>
        /// Ticks 20 times, every 0.5 s, for 10 s around the caster's current position. Enemies
        /// within 4 m take half the power, and allies within 4 m heal a sixth of the power (power /
        /// 3 × 0.5) each tick. It stops if the caster dies.
        /// </summary>
        private static IEnumerator PhoenixRoutine(CastContext c)
        {
            for (int i = 0; i < 20; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (c.P == null || c.P.IsDead()) yield break;
                var o = c.P.transform.position;
                foreach (var x in Combat.InRadius(o, 4f, Enemy(c)))
                    Combat.Damage(c, x, c.Power * 0.5f, DmgType.Fire, Combat.DirFrom(o, x));
                foreach (var x in Combat.InRadius(o, 4f, Ally(c)))
                    Combat.Heal(c.P, x, c.Power / 3f * 0.5f);
            }
        }
    }
}
