/*
 * Provides two groups of spell support. Blessings turns a small per-element table into SE_Stats
 * status effects, each built on first use and cached on its entry. RegisterObjectDB puts them into
 * the ObjectDB, and Cast applies or refreshes one on the caster. Combat supplies the shared
 * targeting and damage rules: friend-or-foe tests, camera-based aiming and target picking, radius
 * searches, and damage that tags each hit with Marker and the ElementalMagic skill. It also covers
 * a fire damage-over-time coroutine, resistance-based element multipliers combined with Reactions,
 * and healing that rewards restoring other players.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

public static class Blessings
{
    // Charms: short self-buffs by element.
    public const float Duration = 300f;

    /// <summary>
    /// One charm's settings plus its cached status effect; fields left unset mean no change, since
    /// a speed of 0 adds nothing and regen factors of 1 leave regeneration as it is.
    /// </summary>
    private class Def
    {
        public Element Element;
        public Tx Name;
        public Tx Tooltip;
        public HitData.DamageType[] Resist;   // grants Resistant to each
        public float Speed;
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        /// <summary>
        /// Filled by Make on first use, so every caller shares one StatusEffect object per element.
        /// </summary>
        public StatusEffect Se;
    }

    private static readonly Def[] Defs =
    {
        new Def { Element = Element.Fire,
                  Name = new Tx("Заговор огня", "Charm of Fire"),
                  Tooltip = new Tx("Пламя жжёт вполовину слабее.", "Flames burn you half as much."),
                  Resist = new[] { HitData.DamageType.Fire } },
        new Def { Element = Element.Lightning,
                  Name = new Tx("Заговор молнии", "Charm of Lightning"),
                  Tooltip = new Tx("Ноги сами несут вас, а выносливость восстанавливается быстрее.", "Your feet carry you on their own, and stamina returns faster."),
                  Resist = new[] { HitData.DamageType.Lightning },
                  Speed = 0.10f, StaminaRegen = 1.25f },
        new Def { Element = Element.Ice,
                  Name = new Tx("Заговор льда", "Charm of Ice"),
                  Tooltip = new Tx("Мороз вас не берёт. В горах можно ходить и без плаща из шкуры волка.", "The cold cannot touch you. You may walk the mountains without a wolf fur cape."),
                  Resist = new[] { HitData.DamageType.Frost } },
        new Def { Element = Element.Dark,
                  Name = new Tx("Заговор тьмы", "Charm of Darkness"),
                  Tooltip = new Tx("Яд болот почти не действует на вас.", "The poison of the swamps barely touches you."),
                  Resist = new[] { HitData.DamageType.Poison } },
        new Def { Element = Element.Life,
                  Name = new Tx("Заговор жизни", "Charm of Life"),
                  Tooltip = new Tx("Раны затягиваются заметно быстрее.", "Your wounds close noticeably faster."),
                  HealthRegen = 1.5f },
    };

    /// <summary>
    /// Linear search over Defs; returns null for an element with no charm, which makes Cast return
    /// false.
    /// </summary>
    private static Def For(Element e) { foreach (var d in Defs) if (d.Element == e) return d; return null; }

    private static StatusEffect Make(Def d)
    {
        if (d.Se != null) return d.Se;

        var s = ScriptableObject.CreateInstance<SE_Stats>();
        // The object name is what gets hashed to find, refresh and check the effect in SEMan, so
        // it must stay unique per element.
        s.name = "GaldrBless_" + d.Element;
        s.m_name = (string)d.Name;
        s.m_tooltip = (string)d.Tooltip;
        s.m_icon = GameArt.Element(d.Element);
        s.m_ttl = Duration;
        // A separate category for each element, so charms of different elements can be active
        // together.
        s.m_category = "galdr_bless_" + d.Element;
        s.m_startMessageType = MessageHud.MessageType.TopLeft;
        s.m_startMessage = (string)d.Name;

        // Each listed damage type becomes Resistant, a factor of 0.5 by ModifierMult, which the
        // fire tooltip describes as burning half as much.
        s.m_mods = new List<HitData.DamageModPair>();
        if (d.Resist != null)
            foreach (var t in d.Resist)
                s.m_mods.Add(new HitData.DamageModPair { m_type = t, m_modifier = HitData.DamageModifier.Resistant });

        s.m_healthRegenMultiplier = d.HealthRegen;
        s.m_staminaRegenMultiplier = d.StaminaRegen;
        try { s.m_speedModifier = d.Speed; } catch { }
        // Caching here makes RegisterObjectDB and Cast return the same instance, so the Contains
        // check in RegisterObjectDB prevents duplicates.
        d.Se = s;
        return s;
    }

    public static void RegisterObjectDB(ObjectDB db)
    {
        if (db == null || db.m_StatusEffects == null) return;
        foreach (var d in Defs)
        {
            var se = Make(d);
            if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        }
    }

    /// <summary>
    /// Returns false when the spell's element has no charm or the caster has no SEMan, and true
    /// once the effect is applied and the aura effect is sent.
    /// </summary>
    public static bool Cast(CastContext c)
    {
        var d = For(c.D.Element);
        if (d == null || c.P == null) return false;

        var se = Make(d);
        var sem = c.P.GetSEMan();
        if (sem == null) return false;

        // Re-casting a charm refreshes it instead of stacking it.
        sem.AddStatusEffect(se.name.GetStableHashCode(), true, 0, 0f, -1);
        // The hash call with reset set refreshes an active charm's timer; when no effect with that
        // hash is active afterwards, the object itself is added, so the charm never stacks.
        if (!sem.HaveStatusEffect(se.name.GetStableHashCode()))
            sem.AddStatusEffect(se, true, 0, 0f, -1);

        Net.Fx(FxType.Aura, c.Id, Vector3.zero, Vector3.zero, 1.8f, 2.5f, 0f, c.P);
        return true;
    }
}

public static class Combat
{
    // hit.m_toolTier marks galdr damage
    public const short Marker = 77;

    /// <summary>
    /// Only hits built by Damage below carry this tool tier, so this tells galdr hits apart from
    /// other damage.
    /// </summary>
    public static bool IsOurs(HitData hit) => hit != null && hit.m_toolTier == Marker;

    public static bool IsEnemy(Character c, Player caster)
    {
        // Null input, the caster itself and dead characters are never enemies.
        if (c == null || caster == null || c == caster || c.IsDead()) return false;

        if (c.IsPlayer())
        {
            // With AllowPvp below 0.5 no player is an enemy; otherwise both the target and the
            // caster must have PvP enabled.
            if (GaldrConfig.AllowPvp.Value < 0.5f) return false;
            var p = c as Player;
            return p != null && p.IsPVPEnabled() && caster.IsPVPEnabled();
        }
        // tamed creature — your ally
        return !c.IsTamed();
    }

    public static bool IsAlly(Character c, Player caster)
    {
        if (c == null || caster == null || c.IsDead()) return false;
        if (c == caster) return true;
        // Self is handled above, so for another player this is true unless both sides have PvP on
        // and AllowPvp permits it.
        if (c.IsPlayer()) return !IsEnemy(c, caster); // any player is an ally unless PvP is on
        return c.IsTamed();
    }

    public static Vector3 Eye(Player p)
    {
        // Without an eye transform, the point 1.6 m above the player's origin stands in for the
        // eye height.
        return p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
    }

    public static Ray AimRay(Player p)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null && Camera.main != null) cam = Camera.main.transform;
        // Falls back to GameCamera, then Camera.main, and with no camera at all to a ray from the
        // eye along the body's facing.
        if (cam == null) return new Ray(Eye(p), p.transform.forward);
        return new Ray(cam.position, cam.forward);
    }

    // The horizontal part of where the player looks.
    public static Vector3 FlatForward(Player p)
    {
        var f = AimRay(p).direction;
        f.y = 0f;
        // When looking almost straight up or down the horizontal part is near zero, so the body's
        // facing is used instead.
        if (f.sqrMagnitude < 0.001f) f = p.transform.forward;
        return f.normalized;
    }

    // Camera aim ray. Returns the first hit point past the player and the character there, else a point at range.
    public static Vector3 Aim(Player p, float range, out Character hitChar)
    {
        var ray = AimRay(p);
        var eye = Eye(p);
        float fromCam = Vector3.Distance(ray.origin, eye);
        // The ray starts at the camera, so the camera-to-eye distance is added to keep reach
        // measured roughly from the player; with the camera 4 m from the eye and range 20, the ray
        // is 24 m long.
        float maxDist = range + fromCam;

        // Layer 2, Unity's built-in Ignore Raycast layer, is excluded, and trigger colliders are
        // skipped.
        var hits = Physics.RaycastAll(ray, maxDist, ~(1 << 2), QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first before picking
        // the first valid one.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (var h in hits)
        {
            if (h.collider == null) continue;
            var c = h.collider.GetComponentInParent<Character>();
            if (c == p) continue;
            // Hits nearer than 80% of the camera-to-eye distance lie between camera and player and
            // are skipped. A hit on scenery returns its point with hitChar null.
            if (h.distance < fromCam * 0.8f) continue; // between the camera and the player
            hitChar = c;
            return h.point;
        }

        hitChar = null;
        return ray.origin + ray.direction * maxDist;
    }

    // What the cursor is over: the character hit by the aim ray if it passes
    // the filter, else among characters that pass it, the one closest to
    // the aim line.
    public static Character AimTarget(Player p, float range, System.Func<Character, bool> filter)
    {
        Aim(p, range, out var hit);
        // A direct hit wins only if it passes the filter; otherwise the line-distance search below
        // runs.
        if (hit != null && filter(hit)) return hit;

        var ray = AimRay(p);
        var eye = Eye(p);
        Character best = null;
        // Only characters within 2.5 m of the aim line can be chosen, and the nearest to the line
        // wins.
        float bestGap = 2.5f; // how far off the aim line it may sit and still count

        foreach (var c in Character.GetAllCharacters())
        {
            if (!filter(c)) continue;
            var to = c.GetCenterPoint() - ray.origin;
            if (Vector3.Dot(to, ray.direction) <= 0f) continue;          // behind the camera
            // Range is measured from the eye, not from the camera.
            if (Vector3.Distance(eye, c.GetCenterPoint()) > range) continue;
            // Because the direction is unit length, the cross product's magnitude is the
            // perpendicular distance; a target 10 m ahead and 1 m to the side gives 1.
            float gap = Vector3.Cross(ray.direction, to).magnitude;       // metres off the line
            if (gap < bestGap) { bestGap = gap; best = c; }
        }
        return best;
    }

    public static List<Character> InRadius(Vector3 center, float radius, System.Func<Character, bool> filter)
    {
        var list = new List<Character>();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || !filter(c)) continue;
            // Either the feet or the centre point inside the radius counts, so large creatures
            // whose centre sits high are still caught.
            if (Vector3.Distance(c.transform.position, center) <= radius ||
                Vector3.Distance(c.GetCenterPoint(), center) <= radius)
                list.Add(c);
        }
        return list;
    }

    public static void Damage(Player caster, Character target, float amount, DmgType type, Vector3 dir,
        float push = 0f, float stagger = 0f)
    {
        var dt = new HitData.DamageTypes();
        Add(ref dt, type, amount);
        Damage(caster, target, dt, dir, push, stagger);
    }

    public static void Add(ref HitData.DamageTypes dt, DmgType type, float amount)
    {
        dt.m_damage += amount;
    }

    public static void Damage(Player caster, Character target, HitData.DamageTypes dt, Vector3 dir,
        float push = 0f, float stagger = 0f)
    {
        // Dead or null targets are skipped, so area spells can pass stale lists.
        if (target == null || target.IsDead()) return;

        var hit = new HitData();
        hit.m_damage = dt;
        hit.m_point = target.GetCenterPoint();
        // A near-zero direction falls back to the caster's facing, so the hit always has a usable
        // direction.
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : caster.transform.forward;
        hit.m_pushForce = push;
        // Stagger is only written when positive, so otherwise HitData keeps its own default.
        if (stagger > 0f) hit.m_staggerMultiplier = stagger;
        hit.m_skill = Skills.SkillType.ElementalMagic;
        // Tags the hit for IsOurs and credits it to the ElementalMagic skill.
        hit.m_toolTier = Marker;
        hit.SetAttacker(caster);

        target.Damage(hit);
    }

    // Damage-over-time, spread over ticks.
    public static System.Collections.IEnumerator Burn(CastContext c, Character target, float total, float seconds)
    {
        // Coroutine: the caller must run it, for example with StartCoroutine, and it ends early if
        // the caster or target is missing.
        if (c == null || c.P == null || target == null) yield break;
        // The resistance multiplier is fixed once at the start and applies to enemies only; a
        // target immune to fire gives 0 and ends the burn before any effect is sent.
        float mult = IsEnemy(target, c.P) ? ElementMult(target, DmgType.Fire) : 1f;
        if (mult <= 0f) yield break;
        // Ticks follow whole seconds, at least one: 4.6 seconds gives 5 ticks, each after 0.92 s
        // and dealing total / 5 * mult.
        int ticks = Mathf.Max(1, Mathf.RoundToInt(seconds));

        // Mark an enemy with fire before the first tick.
        Net.Effect(target, EffectType.Burn, seconds, 0f);
        // The mark outlasts the burn by one second, so it does not expire before the last tick.
        bool marked = IsEnemy(target, c.P);
        if (marked) Reactions.SetMark(target, Element.Fire, seconds + 1f);

        // Opening flick of fire damage.
        var spark = new HitData.DamageTypes(); spark.m_fire = 3f;
        // Waiting one frame sends the opening spark after the burn effect.
        yield return null;
        Damage(c.P, target, spark, Vector3.up);

        for (int i = 0; i < ticks; i++)
        {
            yield return new WaitForSeconds(seconds / ticks);
            // Stops once caster or target is gone or the target dies, and from the second tick on,
            // also when a marked enemy is no longer burning in Reactions.
            if (c.P == null || target == null || target.IsDead()) yield break;
            // Stop once the fire mark has burned out.
            if (marked && i > 0 && !Reactions.Burning(target)) yield break;
            var dt = new HitData.DamageTypes { m_damage = total / ticks * mult };
            // Odd ticks other than the last add 3 fire on top of the tick damage.
            if (i % 2 == 1 && i < ticks - 1) dt.m_fire = 3f;
            // This overload applies no element multiplier or Reactions, since mult already holds
            // the multiplier, but it still calls OnEnemyHit on each tick against an enemy.
            Damage(c, target, dt, Vector3.up);
        }
    }

    /// <summary>
    /// Maps a damage modifier to a factor; Normal and any other value give 1.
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

    // How the target's own resistance scales each element. Spirit never
    // drops below neutral.
    public static float ElementMult(Character target, DmgType type)
    {
        // With UseWeakness below 0.5 every element deals neutral damage.
        if (target == null || GaldrConfig.UseWeakness.Value < 0.5f) return 1f;
        try
        {
            var m = target.GetDamageModifiers();
            // Types other than fire, frost and lightning are read as Spirit.
            var dt = type == DmgType.Fire ? HitData.DamageType.Fire
                   : type == DmgType.Frost ? HitData.DamageType.Frost
                   : type == DmgType.Lightning ? HitData.DamageType.Lightning
                   : HitData.DamageType.Spirit;
            float mult = ModifierMult(m.GetModifier(dt));
            // Resistance is ignored but weakness counts: a Resistant 0.5 becomes 1, while Weak
            // stays 1.5.
            if (type == DmgType.Spirit) mult = Mathf.Max(1f, mult); // never quite harmless
            return mult;
        }
        catch (System.Exception) { return 1f; }
    }

    // Element-typed damage from a cast; the element multipliers apply to enemies only.
    public static void Damage(CastContext c, Character target, float amount, DmgType type, Vector3 dir,
        float push = 0f, float stagger = 0f)
    {
        if (c == null || c.P == null || target == null) return;
        bool foe = IsEnemy(target, c.P);
        if (foe)
        {
            // Resistance and the Reactions factor multiply; 20 fire on a Weak target with
            // Reactions returning 1 gives 30.
            amount *= ElementMult(target, type) * Reactions.Before(c, target, amount, type);
        }
        // Allies and neutrals take the plain amount with no multipliers, and OnEnemyHit is not
        // called.
        Damage(c.P, target, amount, type, dir, push, stagger);
        if (foe) c.OnEnemyHit();
    }

    // Typed damage kept whole (frost+fire+physical stay distinct).
    public static void Damage(CastContext c, Character target, HitData.DamageTypes dt, Vector3 dir,
        float push = 0f, float stagger = 0f)
    {
        // Unlike the amount overload, this one applies no element multiplier or Reactions.
        if (c == null || c.P == null || target == null) return;
        bool foe = IsEnemy(target, c.P);
        Damage(c.P, target, dt, dir, push, stagger);
        if (foe) c.OnEnemyHit();
    }

    public static void Heal(Player caster, Character target, float amount)
    {
        if (target == null || target.IsDead() || amount <= 0f) return;
        // Missing health is read before healing, so the reward counts only health actually
        // restored: an ally missing 15 healed for 40 pays for 15.
        float missing = Mathf.Max(0f, target.GetMaxHealth() - target.GetHealth());
        target.Heal(amount, true);
        // Healing another player pays; healing yourself does not.
        if (target != caster && target.IsPlayer())
            Rewards.OnHealedAlly(Mathf.Min(amount, missing));
    }

    // Directional, for pushes and knockback.
    public static Vector3 DirFrom(Vector3 from, Character to)
    {
        var d = to.transform.position - from;
        d.y = 0f;
        // Height is ignored, and when the two positions overlap, world forward is used so pushes
        // still have a direction.
        return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
    }
}
