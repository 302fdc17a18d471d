/*
 * Dispatches a cast request to one handler per spell kind and runs that spell's effect. Instant
 * spells resolve inside the handler, while lasting spells start a coroutine on the MagicController
 * instance that ticks on a fixed schedule and stops early once the caster is gone. Handlers read
 * the caster P, the spell data D and Power from the CastContext. They pick characters through
 * Combat queries filtered by the Enemy, Ally and OtherAlly predicates, and send visuals and status
 * effects through Net. A handler returns false when it finds no target or nowhere to move, and
 * true otherwise. The one piece of shared state is a table of root expiry times: the rooting
 * spells write it, and Ice Storm reads it to double its strike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

public static class SpellCaster
{
    /// <summary>
    /// Every coroutine below runs on this singleton. The ! operator adds no runtime check, so if no
    /// instance exists, the StartCoroutine calls throw a NullReferenceException.
    /// </summary>
    private static MagicController Host => MagicController.Instance!;

    /// <summary>
    /// The five blessing kinds share one entry point in Blessings. Any kind not listed returns
    /// false and does nothing. Fire Bolt uses the configured speed, a 30-unit range and a slow
    /// factor of 1.
    /// </summary>
    public static bool Cast(CastContext c) => c.D.Kind switch
    {
        SpellKind.FireBolt => Projectile(c, DmgType.Fire, GaldrConfig.ProjectileSpeed.Value, 30f, 1f),
        SpellKind.Ignite => Ignite(c),
        SpellKind.Explosion => Explosion(c),
        SpellKind.FireWall => FireWall(c),
        SpellKind.Meteor => Meteor(c),

        SpellKind.Spark => Spark(c),
        SpellKind.Chain => Chain(c),
        SpellKind.Blink => Blink(c),
        SpellKind.ThunderNova => ThunderNova(c),
        SpellKind.ThorsWrath => ThorsWrath(c),

        SpellKind.IceShard => IceShard(c),
        SpellKind.FrostCone => FrostCone(c),
        SpellKind.Freeze => Freeze(c),
        SpellKind.IceArmor => IceArmor(c),
        SpellKind.EternalWinter => EternalWinter(c),

        SpellKind.Curse => Curse(c),
        SpellKind.Drain => Drain(c),
        SpellKind.Fear => Fear(c),
        SpellKind.SummonDraugr => SummonDraugr(c),
        SpellKind.HelGate => HelGate(c),

        SpellKind.Heal => Heal(c),
        SpellKind.Regen => Regen(c),
        SpellKind.Ward => Ward(c),
        SpellKind.Cleanse => Cleanse(c),
        SpellKind.Resurrect => Resurrect(c),

        SpellKind.FireStorm => FireStorm(c),
        SpellKind.IceStorm => IceStorm(c),
        SpellKind.HelChains => HelChains(c),
        SpellKind.SoulHarvest => SoulHarvest(c),
        SpellKind.Phoenix => Phoenix(c),

        SpellKind.BlessFire or SpellKind.BlessLightning or SpellKind.BlessIce or SpellKind.BlessDark or SpellKind.BlessLife
            => Blessings.Cast(c),
        _ => false
    };

    /// <summary>
    /// Shows the localized no-target message and returns false, so a handler can bail out with a
    /// single return NoTarget().
    /// </summary>
    private static bool NoTarget()
    {
        MagicController.Msg(Lang.T("Нет цели", "No target"));
        return false;
    }

    /// <summary>
    /// Each predicate captures the context and reads c.P when it is evaluated, not when it is
    /// built.
    /// </summary>
    internal static Func<Character, bool> Enemy(CastContext c) => x => Combat.IsEnemy(x, c.P);
    private static Func<Character, bool> Ally(CastContext c) => x => Combat.IsAlly(x, c.P);
    /// <summary>
    /// Excludes the caster, which lets AllyOrSelf prefer another aimed ally and fall back to the
    /// caster only when there is none.
    /// </summary>
    private static Func<Character, bool> OtherAlly(CastContext c) => x => x != c.P && Combat.IsAlly(x, c.P);

    /// <summary>
    /// Snaps a point to the surface below it. The ray starts 2 units above p and travels 30 units
    /// down, ignoring triggers, so it finds ground up to 28 units under p. With no hit, p comes
    /// back unchanged, possibly in mid-air.
    /// </summary>
    private static Vector3 Ground(Vector3 p)
    {
        if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var hit, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            return hit.point;
        return p;
    }

    /// <summary>
    /// Only the aimed position is used; the out result of Combat.Aim is discarded.
    /// </summary>
    private static Vector3 AimPoint(CastContext c, float range) => Combat.Aim(c.P, range, out _);

    // ---------- root tracking (Ice Storm hits rooted targets twice as hard) ----------
    private static readonly Dictionary<Character, float> RootedByMe = new();
    /// <summary>
    /// True only while the stored expiry lies in the future. A lapsed entry, or a character never
    /// recorded, gives false.
    /// </summary>
    private static bool IsRootedByMe(Character x)
        => x != null && RootedByMe.TryGetValue(x, out float t) && t > Time.time;
    /// <summary>
    /// Overwrites any earlier expiry, so a shorter new root can cut an older, longer one short.
    /// Example: rooted for 6 s at time 100 and marked again for 3 s at 102 gives an expiry of 105,
    /// not 106.
    /// </summary>
    private static void MarkRooted(Character x, float duration)
    {
        if (x == null) return;
        RootedByMe[x] = Time.time + duration;
        // Pruning runs only once the table holds more than 64 entries. It then drops destroyed
        // characters and lapsed entries. Keys are gathered first because a Dictionary cannot be
        // changed while it is being enumerated.
        if (RootedByMe.Count > 64)
        {
            var dead = new List<Character>();
            foreach (var kv in RootedByMe)
                if (kv.Key == null || kv.Value < Time.time) dead.Add(kv.Key);
            foreach (var d in dead) RootedByMe.Remove(d);
        }
    }

    // -------------------- generic helpers --------------------

    private static IEnumerator Dot(CastContext c, Character target, DmgType type, float total,
        float duration, int ticks)
    {
        // Damage is split evenly. A total of 30 over 3 s in 3 ticks gives 10 per second. The first
        // tick lands after one step, not at once, and a tick count of zero or less runs no ticks
        // at all.
        float step = duration / ticks;
        for (int i = 0; i < ticks; i++)
        {
            yield return new WaitForSeconds(step);
            // Ends for good when the target dies or is destroyed, or when the caster is gone.
            // Remaining ticks are dropped, not dealt in a lump.
            if (target == null || target.IsDead() || c.P == null) yield break;
            Combat.Damage(c, target, total / ticks, type, Vector3.up, 0f, 0f);
        }
    }

    // ---------- Ice Shard (Mage_3) — trick: three half-power shards in a fan ----------
    private static bool IceShard(CastContext c)
    {
        // Ice shards fly 15% faster than the configured projectile speed and pass 0.85 as the slow
        // factor.
        float speed = GaldrConfig.ProjectileSpeed.Value * 1.15f;
        if (!Tricks.Has(SpellKind.IceShard))
            return Projectile(c, DmgType.Frost, speed, 30f, 0.85f);
        // Fires three shards at yaws of -9, 0 and +9 degrees. Each carries half Power in its own
        // context, so if all three hit, they total 1.5 times a single untricked shard.
        for (int i = -1; i <= 1; i++)
        {
            var sub = new CastContext { P = c.P, D = c.D, Power = c.Power * 0.5f };
            Projectile(sub, DmgType.Frost, speed, 30f, 0.85f, i * 9f);
        }
        return true;
    }

    // ---------- Fire Bolt (Mage_1) ----------
    private static bool Projectile(CastContext c, DmgType type, float speed, float range,
        float slowFactor, float yaw = 0f)
    {
        // The direction runs from the eye to the aimed point. If that point sits on the eye, the
        // normalized vector is near zero, so the caster's facing is used instead.
        Vector3 eye = Combat.Eye(c.P);
        Vector3 dir = (AimPoint(c, range) - eye).normalized;
        if (dir.sqrMagnitude < 0.01f) dir = c.P.transform.forward;
        // Yaw turns the direction about world up only, so fanned shards keep the same pitch.
        if (Mathf.Abs(yaw) > 0.01f)
            dir = Quaternion.AngleAxis(yaw, Vector3.up) * dir;

        // Starting 0.6 units ahead of the eye places the projectile outside the caster's own
        // position.
        Vector3 start = eye + dir * 0.6f;
        // The same random seed goes to the networked visual and to the local logic object.
        int seed = UnityEngine.Random.Range(1, int.MaxValue);
        Net.Fx(FxType.Projectile, c.Id, start, dir, speed, range, 0, null, seed);

        // Hit handling is left to a standalone ProjectileLogic object, so this method returns true
        // without knowing whether anything will be hit.
        var go = new GameObject("GaldrProjectileLogic");
        var logic = go.AddComponent<ProjectileLogic>();
        logic.Init(c, seed, start, dir, speed, range, type, slowFactor);
        return true;
    }

    // ---------- Ignite (Mage_2) ----------
    private static bool Ignite(CastContext c)
    {
        // Needs an enemy within 30 units under the aim. The burn gets Power as its amount and runs
        // as a coroutine with 6 as its duration argument.
        var target = Combat.AimTarget(c.P, 30f, Enemy(c));
        if (target == null) return NoTarget();
        Net.Fx(FxType.Bolt, c.Id, Combat.Eye(c.P), target.GetCenterPoint());
        Host.StartCoroutine(Combat.Burn(c, target, c.Power, 6f));
        return true;
    }

    // ---------- Explosion (Mage_4) — trick: sets the hit targets burning ----------
    private static bool Explosion(CastContext c)
    {
        Vector3 point = AimPoint(c, 40f);
        bool sunburst = Tricks.Has(SpellKind.Explosion);
        // Every enemy within 4 units of the aimed point takes full Power, with knockback away from
        // the centre. With the trick, each also burns for 30% of Power, with 4 as the duration
        // argument.
        foreach (var x in Combat.InRadius(point, 4f, Enemy(c)))
        {
            Combat.Damage(c, x, c.Power, DmgType.Fire, Combat.DirFrom(point, x), 160f, 3f);
            if (sunburst) Host.StartCoroutine(Combat.Burn(c, x, c.Power * 0.3f, 4f));
        }
        Net.Fx(FxType.Burst, c.Id, point, Vector3.zero, 4f, 0.6f);
        return true;
    }

    // ---------- Fire Wall (Mage_5) ----------
    private static bool FireWall(CastContext c)
    {
        // The wall stands on the ground under the aim point, centred there, with its length across
        // the caster's flat facing.
        Vector3 center = Ground(AimPoint(c, 20f));
        Vector3 fwd = Combat.FlatForward(c.P);
        // Crossing world up with the forward vector gives the horizontal side direction the wall
        // extends along.
        Vector3 axis = Vector3.Cross(Vector3.up, fwd).normalized;
        Net.Fx(FxType.Wall, c.Id, center, axis, 8f, 6f);
        Host.StartCoroutine(FireWallRoutine(c, center, axis, fwd));
        return true;
    }

    private static IEnumerator FireWallRoutine(CastContext c, Vector3 center, Vector3 axis, Vector3 fwd)
    {
        // Twelve ticks, one every 0.5 s, make 6 s of burning. This matches the 6 passed to the
        // wall visual.
        for (int i = 0; i < 12; i++)
        {
            yield return new WaitForSeconds(0.5f);
            // Stops only if the caster object is gone; a dead caster still present keeps the wall
            // burning.
            if (c.P == null) yield break;
            foreach (var x in Combat.InRadius(center, 5f, Enemy(c)))
            {
                Vector3 d = x.transform.position - center;
                // The 5-unit radius query is only a coarse filter. This box test keeps foes within
                // 4 units along the wall and 1.2 units across it, so a foe 4.5 units along the
                // axis passes the radius but is skipped. Each tick deals half Power, so a foe that
                // stays in the wall for all 6 s takes 6 times Power.
                if (Mathf.Abs(Vector3.Dot(d, axis)) <= 4f && Mathf.Abs(Vector3.Dot(d, fwd)) <= 1.2f)
                    Combat.Damage(c, x, c.Power * 0.5f, DmgType.Fire, fwd);
            }
        }
    }

    // ---------- Meteor (Mage_6) ----------
    private static bool Meteor(CastContext c)
    {
        // The main meteor lands on the ground under a point up to 40 units away, with radius 6 and
        // a multiplier of 1.
        Vector3 point = Ground(AimPoint(c, 40f));
        Net.Fx(FxType.Meteor, c.Id, point, Vector3.zero, 1.5f, 6f);
        Host.StartCoroutine(MeteorRoutine(c, point, 6f, 1f));

        // With the trick, two smaller meteors fall 6 units to either side and 2 units further
        // forward. They have radius 4 and half the damage, knockback and burn.
        if (Tricks.Has(SpellKind.Meteor))
        {
            Vector3 perp = Vector3.Cross(Vector3.up, Combat.FlatForward(c.P)).normalized;
            foreach (float s in new float[] { -1f, 1f })
            {
                Vector3 p = Ground(point + perp * 6f * s + Combat.FlatForward(c.P) * 2f);
                Net.Fx(FxType.Meteor, c.Id, p, Vector3.zero, 1.5f, 4f);
                Host.StartCoroutine(MeteorRoutine(c, p, 4f, 0.5f));
            }
        }
        return true;
    }

    private static IEnumerator MeteorRoutine(CastContext c, Vector3 point, float radius, float mult)
    {
        // Impact waits 1.5 s, the same delay passed to the meteor visual, and is skipped if the
        // caster object is gone by then.
        yield return new WaitForSeconds(1.5f);
        if (c.P == null) yield break;
        foreach (var x in Combat.InRadius(point, radius, Enemy(c)))
        {
            // Damage, knockback and burn all scale by mult. At 0.5, the knockback is 130 and the
            // burn is 10% of Power, with 5 as the duration argument.
            Combat.Damage(c, x, c.Power * mult, DmgType.Fire, Combat.DirFrom(point, x), 260f * mult, 4f);
            Host.StartCoroutine(Combat.Burn(c, x, c.Power * 0.2f * mult, 5f));
        }
    }

    // ---------- Spark (Storm_1) ----------
    private static bool Spark(CastContext c)
    {
        // A short-range single hit: the target must be within 15 units, and it takes full Power
        // pushed away from the caster's feet.
        var target = Combat.AimTarget(c.P, 15f, Enemy(c));
        if (target == null) return NoTarget();
        Net.Fx(FxType.Bolt, c.Id, Combat.Eye(c.P), target.GetCenterPoint());
        Combat.Damage(c, target, c.Power, DmgType.Lightning,
            Combat.DirFrom(c.P.transform.position, target));
        return true;
    }

    // ---------- Chain (Storm_2) — trick: 5 jumps, only -15% per jump ----------
    private static bool Chain(CastContext c)
    {
        Character first = Combat.AimTarget(c.P, 20f, Enemy(c));
        if (first == null) return NoTarget();

        var hit = new List<Character>();
        Vector3 from = Combat.Eye(c.P);
        float amount = c.Power;
        bool storm = Tricks.Has(SpellKind.Chain);
        // Without the trick there are up to 3 hits, at 100%, 80% and 64% of Power. With it there
        // are up to 5 hits, at 100%, 85%, 72.25%, about 61.4% and about 52.2%.
        int maxJumps = storm ? 5 : 3;
        Character cur = first;
        for (int i = 0; i < maxJumps && cur != null; i++)
        {
            Net.Fx(FxType.Bolt, c.Id, from, cur.GetCenterPoint());
            Combat.Damage(c, cur, amount, DmgType.Lightning, Combat.DirFrom(from, cur));
            hit.Add(cur);
            // Each jump starts from the last victim's centre, and the search for the next one
            // looks within 8 units of that point.
            from = cur.GetCenterPoint();
            amount *= storm ? 0.85f : 0.8f;

            Character next = null;
            // best starts at 8, so only foes strictly nearer than 8 units qualify. Foes already in
            // the hit list are skipped, so no target is struck twice.
            float best = 8f;
            foreach (var x in Combat.InRadius(from, 8f, Enemy(c)))
            {
                if (hit.Contains(x)) continue;
                float d = Vector3.Distance(x.GetCenterPoint(), from);
                if (d < best) { best = d; next = x; }
            }
            // A null next ends the loop early when no fresh enemy is close enough.
            cur = next;
        }
        return true;
    }

    // ---------- Blink (Storm_3) ----------
    private static bool Blink(CastContext c)
    {
        // Here Power is the teleport distance, not an amount of damage.
        float range = c.Power;
        Vector3 eye = Combat.Eye(c.P);
        Vector3 dir = Combat.AimRay(c.P).direction;
        float dist = range;
        // Any collider that is not part of the caster shortens the jump to 0.8 units before it,
        // clamped at zero. RaycastAll results come in no set order, so the minimum over all hits
        // is taken.
        foreach (var h in Physics.RaycastAll(eye, dir, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.GetComponentInParent<Character>() != c.P)
                dist = Mathf.Min(dist, Mathf.Max(0f, h.distance - 0.8f));

        // The end point is then dropped to the ground beneath it.
        Vector3 target = Ground(eye + dir * dist);
        Vector3 from = c.P.transform.position;
        // A move of less than 1 unit, such as when facing a wall up close, is refused with a
        // message and the cast returns false.
        if (Vector3.Distance(target, from) < 1f)
        {
            MagicController.Msg(Lang.T("Некуда переместиться", "Nowhere to go"));
            return false;
        }
        // Both the transform and the rigidbody are moved, and velocity is zeroed so no earlier
        // momentum carries over after the jump.
        c.P.transform.position = target;
        var body = c.P.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = target;
            body.linearVelocity = Vector3.zero;
        }
        Net.Fx(FxType.Blink, c.Id, from + Vector3.up, target + Vector3.up);
        return true;
    }

    // ---------- Thunder Nova (Storm_4) ----------
    private static bool ThunderNova(CastContext c)
    {
        // Centred on the caster's feet. Every enemy within 5 units takes full Power with knockback
        // and gets its own bolt visual from above the caster.
        Vector3 center = c.P.transform.position;
        foreach (var x in Combat.InRadius(center, 5f, Enemy(c)))
        {
            Combat.Damage(c, x, c.Power, DmgType.Lightning, Combat.DirFrom(center, x), 140f, 5f);
            Net.Fx(FxType.Bolt, c.Id, center + Vector3.up, x.GetCenterPoint());
        }
        Net.Fx(FxType.Burst, c.Id, center + Vector3.up, Vector3.zero, 5f, 0.5f);
        return true;
    }

    // ---------- Thor's Wrath (Storm_5) ----------
    private static bool ThorsWrath(CastContext c)
    {
        Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 15f, 4f, 0, c.P);
        // The strikes follow the caster, because the routine looks up enemies around c.P's current
        // position each time.
        Host.StartCoroutine(ThorsRoutine(c));
        return true;
    }

    private static IEnumerator ThorsRoutine(CastContext c)
    {
        // Six strikes, one every 2/3 s, give about 4 s of strikes, the same duration sent to the
        // zone visual. A tick with no enemies in 15 units is spent without a hit.
        for (int i = 0; i < 6; i++)
        {
            // Unlike the other routines, the first strike comes at once, before any wait.
            if (c.P == null) yield break;
            var foes = Combat.InRadius(c.P.transform.position, 15f, Enemy(c));
            if (foes.Count > 0)
            {
                var t = foes[UnityEngine.Random.Range(0, foes.Count)];
                // The bolt visual starts 20 units above the target, shifted up to 2 units sideways
                // at random. The damage does not depend on this offset.
                Vector3 from = t.transform.position +
                               new Vector3(UnityEngine.Random.Range(-2f, 2f), 20f,
                                   UnityEngine.Random.Range(-2f, 2f));
                Net.Fx(FxType.Bolt, c.Id, from, t.GetCenterPoint());
                Combat.Damage(c, t, c.Power, DmgType.Lightning, Vector3.down, 10f, 2f);
            }
            yield return new WaitForSeconds(20f / 30f);
        }
    }

    // ---------- Frost Cone (Frost_1) ----------
    private static bool FrostCone(CastContext c)
    {
        Vector3 origin = c.P.transform.position;
        Vector3 fwd = Combat.FlatForward(c.P);
        foreach (var x in Combat.InRadius(origin, 6f, Enemy(c)))
        {
            Vector3 d = x.transform.position - origin;
            d.y = 0f;
            // The offset is flattened so height does not change the angle. Foes within 40 degrees
            // of facing on either side are hit, giving an 80-degree cone within 6 units. A foe
            // almost exactly on the caster's position skips the angle test and is always hit.
            if (d.sqrMagnitude > 0.01f && Vector3.Angle(fwd, d) > 40f) continue;
            Combat.Damage(c, x, c.Power, DmgType.Frost, fwd);
            // Every foe in the cone also gets the slow effect with arguments 4 and 0.6.
            Net.Effect(x, EffectType.Slow, 4f, 0.6f);
        }
        Net.Fx(FxType.Burst, c.Id, origin + Vector3.up + fwd * 3f, Vector3.zero, 3f, 0.5f);
        return true;
    }

    // ---------- Freeze (Frost_2) — trick: also roots nearby targets ----------
    private static bool Freeze(CastContext c)
    {
        var target = Combat.AimTarget(c.P, 25f, Enemy(c));
        if (target == null) return NoTarget();
        // Bosses are slowed instead of rooted and are not added to the root table, so this cast
        // never makes Ice Storm double its damage on them.
        if (target.IsBoss())
            Net.Effect(target, EffectType.Slow, c.Power, 0.5f);
        else
        {
            // Power is the root's duration, and the same value is recorded in the root table.
            Net.Effect(target, EffectType.Root, c.Power);
            MarkRooted(target, c.Power);
        }
        // Both elemental marks get Power + 1, one more than the value passed for the root.
        Reactions.SetMark(target, Element.Wet,  c.Power + 1);
        Reactions.SetMark(target, Element.Ice, c.Power + 1);

        // With the trick, other non-boss enemies within 4 units of the target are rooted for half
        // as long, each recorded and given its own aura.
        if (Tricks.Has(SpellKind.Freeze))
        {
            foreach (var x in Combat.InRadius(target.transform.position, 4f, Enemy(c)))
            {
                if (x == target || x.IsBoss()) continue;
                Net.Effect(x, EffectType.Root, c.Power * 0.5f);
                MarkRooted(x, c.Power * 0.5f);
                Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.4f, c.Power * 0.5f, 0, x);
            }
        }
        // OnEnemyHit runs once per cast, however many enemies were rooted.
        c.OnEnemyHit();
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.6f, c.Power, 0, target);
        return true;
    }

    // ---------- Ice Armor (Frost_3) ----------
    private static bool IceArmor(CastContext c)
    {
        // Power is passed as the effect's value with a fixed 10, and the aura visual uses the same
        // 10.
        Net.Effect(c.P, EffectType.ShieldSlow,10f, c.Power);
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 2.2f, 10f, 0, c.P);
        return true;
    }

    // ---------- Eternal Winter (Frost_4) ----------
    private static bool EternalWinter(CastContext c)
    {
        Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 10f, 8f, 0, c.P);
        Host.StartCoroutine(WinterRoutine(c));
        return true;
    }

    private static IEnumerator WinterRoutine(CastContext c)
    {
        for (int i = 0; i < 16; i++)
        {
            yield return new WaitForSeconds(0.5f);
            if (c.P == null || c.P.IsDead()) yield break;
            foreach (var x in Combat.InRadius(c.P.transform.position, 10f, Enemy(c)))
            {
                Combat.Damage(c, x, c.Power * 0.5f, DmgType.Frost, Vector3.up, 0f, 0f);
                Net.Effect(x, EffectType.Slow, 1f, 0.5f);
            }
        }
    }

    // ---------- Curse (Dark_1) ----------
    private static bool Curse(CastContext c)
    {
        var target = Combat.AimTarget(c.P, 25f, Enemy(c));
        if (target == null) return NoTarget();
        // Power is divided by 100 before being sent, so Power 25 goes out as 0.25. The other
        // argument is fixed at 8, the same as the aura visual.
        Net.Effect(target, EffectType.Curse, 8f, c.Power / 100f);
        c.OnEnemyHit();
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.5f, 8f, 0, target);
        return true;
    }

    // ---------- Drain (Dark_2) ----------
    private static bool Drain(CastContext c)
    {
        var target = Combat.AimTarget(c.P, 20f, Enemy(c));
        if (target == null) return NoTarget();
        Net.Fx(FxType.Beam, c.Id, Vector3.zero, Vector3.zero, 0, 3f, 0, c.P, 0, target);
        Host.StartCoroutine(DrainRoutine(c, target));
        return true;
    }

    private static IEnumerator DrainRoutine(CastContext c, Character t)
    {
        for (int i = 0; i < 6; i++)
        {
            yield return new WaitForSeconds(0.5f);
            // Each tick first checks that both sides are still alive and present. A failed check
            // ends the drain for good.
            if (c.P == null || c.P.IsDead() || t == null || t.IsDead()) yield break;
            // The link breaks beyond 25 units. That is more than the 20-unit cast range, so the
            // target can move a little before the drain stops.
            if (Vector3.Distance(c.P.transform.position, t.transform.position) > 25f) yield break;
            float portion = c.Power * 0.5f;
            Combat.Damage(c, t, portion, DmgType.Spirit, Combat.DirFrom(c.P.transform.position, t));
            // Healing is half the damage dealt, or all of it with the trick. At Power 20, each of
            // up to 6 ticks deals 10 and heals 5, or 10 with the trick.
            Combat.Heal(c.P, c.P,portion * (Tricks.Has(SpellKind.Drain) ? 1f : 0.5f));
        }
    }

    // ---------- Fear (Dark_3) ----------
    private static bool Fear(CastContext c)
    {
        Vector3 origin = c.P.transform.position;
        foreach (var x in Combat.InRadius(origin, 6f, Enemy(c)))
        {
            // Bosses are skipped entirely, taking neither the push nor the slow.
            if (x.IsBoss()) continue;
            // The damage is a token 1 point; the hit mainly carries a large push away from the
            // caster.
            Combat.Damage(c, x, 1f, DmgType.Lightning, Combat.DirFrom(origin, x), 300f, 20f);
            // The slow uses Power as its first argument, so Power sets how long it lasts, with a
            // fixed 0.3 value.
            Net.Effect(x, EffectType.Slow, c.Power, 0.3f);
        }
        Net.Fx(FxType.Burst, c.Id, origin + Vector3.up, Vector3.zero, 6f, 0.6f);
        return true;
    }

    // ---------- Summon Draugr (Dark_4) — level by Power ----------
    private static bool SummonDraugr(CastContext c)
    {
        Vector3 point = Ground(AimPoint(c, 10f));
        // Both names go to Summons.Spawn along with Power and 30. A null result means nothing
        // appeared, so the cast reports failure and returns false.
        var spawned = Summons.Spawn(c.P, new[] { "Draugr", "Skeleton" }, point, c.Power, 30f);
        if (spawned == null)
        {
            MagicController.Msg(Lang.T("Призыв не удался", "The summoning failed"));
            return false;
        }
        Net.Fx(FxType.Burst, c.Id, point + Vector3.up, Vector3.zero, 2f, 0.7f);
        return true;
    }

    // ---------- Hel's Gate (Dark_5) ----------
    private static bool HelGate(CastContext c)
    {
        Vector3 point = Ground(AimPoint(c, 15f));
        Net.Fx(FxType.Zone, c.Id, point, Vector3.zero, 8f, 10f);
        for (int i = 0; i < 3; i++)
        {
            // Three spawn points sit 120 degrees apart on a circle of radius 2 around the gate,
            // each snapped to the ground. Failed spawns here are ignored and the cast still
            // succeeds.
            float a = i * Mathf.PI * 2f / 3f;
            Vector3 pos = Ground(point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2f);
            // These summons receive 0 where Summon Draugr passes Power; Power only affects the
            // gate's damage.
            Summons.Spawn(c.P, new[] { "Skeleton_Friendly", "Skeleton" }, pos, 0f, 20f);
        }
        Host.StartCoroutine(HelGateRoutine(c, point));
        return true;
    }

    private static IEnumerator HelGateRoutine(CastContext c, Vector3 point)
    {
        for (int i = 0; i < 10; i++)
        {
            yield return new WaitForSeconds(1f);
            if (c.P == null) yield break;
            foreach (var x in Combat.InRadius(point, 8f, Enemy(c)))
            {
                float bossMult = x.IsBoss() ? GaldrConfig.BossPercentMult.Value : 1f;
                // Damage is a percentage of the target's maximum health. At Power 3, a 1000-health
                // foe takes 30 per second for up to 10 s, and bosses also get the configured
                // multiplier.
                float dmg = x.GetMaxHealth() * c.Power / 100f * bossMult;
                Combat.Damage(c, x, dmg, DmgType.Spirit, Vector3.up, 0f, 0f);
            }
        }
    }

    // -------------------- Healing --------------------

    private static Character AllyOrSelf(CastContext c)
    {
        // Looks for another ally within 30 units under the aim; without one, the spell lands on
        // the caster.
        var other = Combat.AimTarget(c.P, 30f, OtherAlly(c));
        return other != null ? other : c.P;
    }

    // ---------- Heal (Heal_1) — trick: a third also goes to nearby allies ----------
    private static bool Heal(CastContext c)
    {
        Character central = AllyOrSelf(c);
        Combat.Heal(c.P, central, c.Power);

        if (Tricks.Has(SpellKind.Heal))
        {
            // With the trick, allies within 4 units of the main target get a third of Power each.
            // The main target is skipped so it is not healed twice.
            foreach (var x in Combat.InRadius(central.transform.position, 4f, Ally(c)))
                if (x != central)
                    Combat.Heal(c.P, x, c.Power / 3f);
        }
        Net.Fx(FxType.Burst, c.Id, central.GetCenterPoint(), Vector3.zero, 1.2f, 0.5f);
        return true;
    }

    // ---------- Regeneration (Heal_2) ----------
    private static bool Regen(CastContext c)
    {
        // The ally list is taken once at cast time. Allies who arrive later are never healed, and
        // those who leave keep receiving the ticks.
        var allies = Combat.InRadius(c.P.transform.position, 5f, Ally(c));
        foreach (var x in allies)
            Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.4f, 10f, 0, x);
        Host.StartCoroutine(RegenRoutine(c, allies));
        return true;
    }

    private static IEnumerator RegenRoutine(CastContext c, List<Character> allies)
    {
        // Ten ticks, one per second, each heal Power / 10, so every listed ally regains Power in
        // total.
        for (int i = 0; i < 10; i++)
        {
            yield return new WaitForSeconds(1f);
            if (c.P == null) yield break;
            foreach (var x in allies)
                Combat.Heal(c.P, x, c.Power / 10f);
        }
    }

    // ---------- Ward (Heal_3) ----------
    private static bool Ward(CastContext c)
    {
        Character t = AllyOrSelf(c);
        // Lands on the aimed ally or on the caster, with a fixed 8 and Power as the effect's
        // value; the aura uses the same 8.
        Net.Effect(t, EffectType.Shield, 8f, c.Power);
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 2f, 8f, 0, t);
        return true;
    }

    // ---------- Cleanse (Heal_4) ----------
    private static bool Cleanse(CastContext c)
    {
        foreach (var x in Combat.InRadius(c.P.transform.position, 8f, Ally(c)))
        {
            // Every ally within 8 units of the caster gets the cleanse effect and a heal of full
            // Power.
            Net.Effect(x, EffectType.Cleanse);
            Combat.Heal(c.P, x, c.Power);
        }
        Net.Fx(FxType.Burst, c.Id, c.P.GetCenterPoint(), Vector3.zero, 8f, 0.6f);
        return true;
    }

    // ---------- Resurrect (Heal_5) — survives a real death ----------
    private static bool Resurrect(CastContext c)
    {
        Character t = AllyOrSelf(c);
        // Power / 100 is sent with the fixed 20, so Power 40 goes out as 0.4. The aura uses the
        // same 20.
        Net.Effect(t, EffectType.DeathSave, 20f, c.Power / 100f);
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.8f, 20f, 0, t);
        return true;
    }

    // -------------------- Augments --------------------

    // ---------- Fire Storm (Ult_1) ----------
    private static bool FireStorm(CastContext c)
    {
        Vector3 dir = Combat.FlatForward(c.P);
        Vector3 start = c.P.transform.position + dir * 2f;
        // The vortex starts 2 units ahead along the flat facing and moves 3 units per second. At
        // tick i it sits at start + vel * (i * 0.5), so after 12 ticks, or 6 s, it has moved 18
        // units.
        Vector3 vel = dir * 3f;
        Net.Fx(FxType.Vortex, c.Id, start, vel, 3f, 6f);
        Host.StartCoroutine(FireStormRoutine(c, start, vel));
        return true;
    }

    private static IEnumerator FireStormRoutine(CastContext c, Vector3 start, Vector3 vel)
    {
        for (int i = 1; i <= 12; i++)
        {
            yield return new WaitForSeconds(0.5f);
            if (c.P == null) yield break;
            // The position is computed from the tick count rather than moved step by step, so it
            // matches the visual, which receives the same start and velocity.
            Vector3 p = start + vel * (i * 0.5f);
            foreach (var x in Combat.InRadius(p, 3.5f, Enemy(c)))
            {
                // Each hit carries half Power as fire plus half as lightning in one damage packet,
                // not as two separate hits.
                var types = new HitData.DamageTypes();
                Combat.Add(ref types, DmgType.Fire, c.Power * 0.5f);
                Combat.Add(ref types, DmgType.Lightning, c.Power * 0.5f);
                Combat.Damage(c, x, types, vel, 5f);
            }
        }
    }

    // ---------- Ice Storm (Ult_2) ----------
    private static bool IceStorm(CastContext c)
    {
        Vector3 center = c.P.transform.position;
        // The zone stays where the caster stood when casting; unlike Thor's Wrath, it does not
        // follow the caster.
        Net.Fx(FxType.Zone, c.Id, center, Vector3.zero, 10f, 8f);
        Host.StartCoroutine(IceStormRoutine(c, center));
        return true;
    }

    private static IEnumerator IceStormRoutine(CastContext c, Vector3 center)
    {
        for (int i = 0; i < 8; i++)
        {
            yield return new WaitForSeconds(1f);
            if (c.P == null) yield break;
            // Each second, every enemy in the zone is slowed, then one random enemy is struck. A
            // target whose recorded root has time left takes double Power.
            var foes = Combat.InRadius(center, 10f, Enemy(c));
            foreach (var x in foes)
                Net.Effect(x, EffectType.Slow, 1.2f, 0.6f);
            if (foes.Count > 0)
            {
                var t = foes[UnityEngine.Random.Range(0, foes.Count)];
                float mult = IsRootedByMe(t) ? 2f : 1f;
                Net.Fx(FxType.Bolt, c.Id, t.transform.position + Vector3.up * 15f, t.GetCenterPoint());
                Combat.Damage(c, t, c.Power * mult, DmgType.Lightning, Vector3.down);
            }
        }
    }

    // ---------- Hel's Chains (Ult_3) ----------
    private static bool HelChains(CastContext c)
    {
        Vector3 origin = c.P.transform.position;
        var foes = Combat.InRadius(origin, 12f, Enemy(c));
        // With no enemy within 12 units, the cast fails with the no-target message.
        if (foes.Count == 0) return NoTarget();
        foes.Sort((a, b) =>
            Vector3.Distance(a.transform.position, origin).CompareTo(
                Vector3.Distance(b.transform.position, origin)));
        // After sorting by distance, only the five nearest are kept.
        if (foes.Count > 5) foes.RemoveRange(5, foes.Count - 5);
        foreach (var x in foes)
        {
            // Bosses are slowed instead of rooted and are not recorded, so Ice Storm does not
            // double on them.
            if (x.IsBoss()) Net.Effect(x, EffectType.Slow, 3f, 0.5f);
            else
            {
                Net.Effect(x, EffectType.Root, 3f);
                MarkRooted(x, 3f);
            }
            Net.Fx(FxType.Beam, c.Id, Vector3.zero, Vector3.zero, 0, 3f, 0, c.P, 0, x);
        }
        Host.StartCoroutine(ChainsRoutine(c, foes));
        return true;
    }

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
                // A foe further than 15 units from the caster is skipped for that tick but stays
                // in the list, and is drained again if it comes back within range.
                if (Vector3.Distance(x.transform.position, c.P.transform.position) > 15f) continue;
                float portion = c.Power * 0.5f;
                Combat.Damage(c, x, portion, DmgType.Spirit,
                    Combat.DirFrom(x.transform.position, c.P) * -1f);
                healed += portion;
            }
            // The caster is healed by the sum of this tick's damage. Three foes in range at Power
            // 10 give 15 healing.
            if (healed > 0) Combat.Heal(c.P, c.P,healed);
        }
    }

    // ---------- Soul Harvest (Ult_4) ----------
    private static bool SoulHarvest(CastContext c)
    {
        // The whole spell is one Fx call carrying radius 15, duration 12 and Power / 100. Nothing
        // else runs here.
        Net.Fx(FxType.Harvest, c.Id, c.P.transform.position, Vector3.zero, 15f, 12f, c.Power / 100f, c.P);
        return true;
    }

    // ---------- Phoenix (Ult_5) ----------
    private static bool Phoenix(CastContext c)
    {
        // The death save uses a fixed 10 and 0.5 whatever the Power.
        Net.Effect(c.P, EffectType.DeathSave,10f, 0.5f);
        Net.Fx(FxType.Zone, c.Id, c.P.transform.position, Vector3.zero, 4f, 10f, 0, c.P);
        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 3f, 10f, 0, c.P);
        Host.StartCoroutine(PhoenixRoutine(c));
        return true;
    }

    private static IEnumerator PhoenixRoutine(CastContext c)
    {
        // Twenty ticks of 0.5 s cover the same 10 s. Each tick deals half Power to enemies within
        // 4 units and heals allies there for Power / 6, which is a third of Power halved.
        for (int i = 0; i < 20; i++)
        {
            yield return new WaitForSeconds(0.5f);
            if (c.P == null || c.P.IsDead()) yield break;
            Vector3 origin = c.P.transform.position;
            foreach (var x in Combat.InRadius(origin, 4f, Enemy(c)))
                Combat.Damage(c, x, c.Power * 0.5f, DmgType.Fire, Combat.DirFrom(origin, x));
            foreach (var x in Combat.InRadius(origin, 4f, Ally(c)))
                Combat.Heal(c.P, x,c.Power / 3f * 0.5f);
        }
    }
}
