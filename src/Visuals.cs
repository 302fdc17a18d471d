/*
 * Spell visuals are drawn here from a spell definition, two points and a few numbers. Play first
 * asks GameLook to use the game's own prefabs. GameLook can also spawn extra props before it
 * returns false, so dark spells and some bursts get both game props and the hand-made shapes that
 * follow. The fallback shapes are built from Sphere and Line, which get their materials from
 * NewMat and a shader looked up once and then cached. Projectiles are kept by id in a dictionary,
 * so that a later Impact with the same id can destroy the flying object. FxOwnMat destroys each
 * created material along with its object, and FxMover moves objects at a fixed velocity.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Public entry point for spell visuals. GameLook uses the game's own props
    /// where one fits; everything else is drawn with hand-made shapes.
    /// </summary>
    public static class Visuals
    {
        /// <summary>
        /// Find a shader from a list of candidates, the first one present wins.
        /// </summary>
        private static Shader _shader;
        /// <summary>
        /// The search runs once. A null result is cached too, so later calls return null without
        /// calling Shader.Find again.
        /// </summary>
        private static bool _shaderSearched;
        private static Shader FindShader()
        {
            if (_shaderSearched) return _shader;
            _shaderSearched = true;
            // The candidates are tried in order, and the loop stops at the first one Shader.Find
            // returns.
            foreach (var name in new[] { "Sprites/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended", "Standard" })
            {
                _shader = Shader.Find(name);
                if (_shader != null) { Plugin.Log.LogInfo("Visual shader: " + name); break; }
            }
            // With no shader, NewMat returns null and Sphere disables its renderer, so only the
            // lights are seen.
            if (_shader == null) Plugin.Log.LogWarning("Visual shader not found, light only");
            return _shader;
        }

        /// <summary>
        /// Each call makes a new Material instance, or returns null when no shader was found.
        /// Callers attach FxOwnMat so the instance is destroyed together with its object.
        /// </summary>
        public static Material NewMat(Color c)
        {
            var sh = FindShader();
            if (sh == null) return null;
            var mat = new Material(sh) { color = c };
            return mat;
        }

        /// <summary>
        /// A primitive sphere with uniform scale `size`. A lightRange above zero adds a point
        /// light, and a life above zero schedules destruction. With a life of zero or less the
        /// object stays until something else destroys it.
        /// </summary>
        public static GameObject Sphere(Vector3 pos, Color c, float size, float lightRange, float life)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "GaldrFx";
            var col = go.GetComponent<Collider>();
            // The collider is removed so the effect takes no part in physics.
            if (col != null) Object.Destroy(col);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            var r = go.GetComponent<MeshRenderer>();
            var mat = NewMat(c);
            if (mat != null)
            {
                r.sharedMaterial = mat;
                // Destroying a GameObject does not destroy the materials it references, so
                // FxOwnMat releases this one.
                go.AddComponent<FxOwnMat>().Mat = mat;
            }
            else r.enabled = false;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (lightRange > 0f)
            {
                var l = go.AddComponent<Light>();
                // The light's alpha is forced to 1 because callers often pass faded colours, for
                // example alpha 0.22 for zones.
                l.color = new Color(c.r, c.g, c.b, 1f);
                l.range = lightRange;
                l.intensity = 2.5f;
                l.shadows = LightShadows.None;
            }
            if (life > 0f) Object.Destroy(go, life);
            return go;
        }

        /// <summary>
        /// Builds a bare LineRenderer in world space with no lifetime, so callers must destroy it.
        /// The end width is 60% of the start, so a width of 0.12 tapers to 0.072.
        /// </summary>
        private static LineRenderer Line(Color c, float width, int points)
        {
            var go = new GameObject("GaldrLine");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = points;
            lr.startWidth = width; lr.endWidth = width * 0.6f;
            lr.useWorldSpace = true;
            var mat = NewMat(c);
            if (mat != null)
            {
                lr.sharedMaterial = mat;
                go.AddComponent<FxOwnMat>().Mat = mat;
            }
            // Vertex colours are set even when no material could be made.
            lr.startColor = c; lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        // ------- public effect API -------

        /// <summary>
        /// Game props are tried first through GameLook. The shapes below are only
        /// drawn when none applies.
        /// </summary>
        public static void Play(FxType type, SpellDef def, Vector3 a, Vector3 b, float f1, float f2, float f3, Character attach, int id, Character attach2 = null)
        {
            // Without a definition the colour falls back to white, and GameLook returns false, so
            // the plain shapes are drawn.
            var c = def != null ? def.Color : Color.white;
            // A true result means game props covered the effect. An exception is logged and
            // treated like false, so the shapes still draw.
            try { if (GameLook(type, def, a, b, f1, f2, attach)) return; }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Game effect for " + (def != null ? def.Id : "?") + ": " + ex.Message); }
            switch (type)
            {
                case FxType.Projectile: {
                    // For projectiles, a is the start, b the direction, f1 the speed and f2 the
                    // range.
                    var from = a; var dir = b; var speed = f1;
                    // When a caster is given, the start moves to the hand if the hand is within 2
                    // units of a (squared distance under 4). The speed is then recomputed so the
                    // projectile reaches the same aim point in the same time. Example: f1 20 and
                    // f2 30 give an aim point 30 units out and a flight time of 1.5 s. From a hand
                    // 1 unit off, the speed becomes about 20.
                    if (attach != null)
                    {
                        var hand = Combat.Hand(attach);
                        // The aim point is at least 1 unit out, and speeds below 1 count as 1 when
                        // the flight time is computed.
                        var aimEnd = a + b.normalized * Mathf.Max(1f, f2);
                        var flightTime = f2 / Mathf.Max(1f, f1);
                        if ((hand - a).sqrMagnitude < 4f && flightTime > 0.01f)
                        {
                            from = hand; dir = (aimEnd - hand).normalized;
                            speed = (aimEnd - hand).magnitude / flightTime;
                        }
                    }
                    ElementFx.Muzzle(def, from);
                    // The lifetime is the flight time plus 0.3 s, so the object outlasts its
                    // flight a little.
                    var go = VanillaFx.Projectile(def, from, dir, speed, f2 / Mathf.Max(1f, f1) + 0.3f);
                    if (go != null)
                    {
                        // Id 0 means the projectile is not tracked, so no Impact can remove it.
                        if (id != 0) Remember(id, go);
                    }
                    else
                    {
                        // The hand-made sphere is used only when the game projectile could not be
                        // spawned.
                        Projectile(id, c, from, dir, speed, f2);
                    }
                    break;
                }
                // Any tracked projectile for this id is destroyed first. An f1 of zero or less
                // uses scale 1, and the element impact uses twice f1.
                case FxType.Impact: ImpactRemoveOnly(id); VanillaFx.HitEffect(def, a, f1 > 0f ? f1 : 1f); ElementFx.Impact(def, a, f1 > 0f ? f1 * 2f : 1f); break;
                case FxType.Bolt:
                    // Ignite flies as a game projectile at a fixed speed of 45 with a life of
                    // dist/45. If the ends are 0.1 apart or less, or the spawn fails, it falls
                    // through to the bolt drawing below.
                    if (def != null && def.Kind == SpellKind.Ignite)
                    {
                        // Ignite travels as a fireball rather than a zap.
                        var d2 = b - a;
                        var dist = d2.magnitude;
                        if (dist > 0.1f && VanillaFx.Projectile(def, a, d2 / dist, 45f, dist / 45f) != null)
                        {
                            ElementFx.Muzzle(def, a);
                            break;
                        }
                    }
                    if (IsLightning(def))
                    {
                        // A start more than 8 units above the end counts as a sky strike, drawn at
                        // width 2.6 for 0.5 s. Example: a.y 30 and b.y 2 differ by 28.
                        bool skyStrike = (a.y - b.y) > 8f;
                        LightningFx.Strike(a, b, skyStrike ? 2.6f : 1f, skyStrike ? 0.5f : 0.38f);
                        // A strike from high up plays the sky thunder, otherwise the hit sound.
                        if (!skyStrike || !Sfx.Play(Sfx.SkyThunder, b)) VanillaFx.HitSound(def, b);
                        ElementFx.Impact(def, b, skyStrike ? 1.6f : 0.8f);
                    }
                    else { Bolt(c, a, b); VanillaFx.HitEffect(def, b, 0.7f); ElementFx.Impact(def, b, 0.7f); }
                    break;
                case FxType.Burst:
                    // ThunderNova gets only the lightning nova and the hit sound, with no generic
                    // hit effect.
                    if (def != null && def.Kind == SpellKind.ThunderNova)
                    {
                        LightningFx.Nova(a, f1);
                        VanillaFx.HitSound(def, a);
                        break;
                    }
                    // The scale is f1/2 clamped to 0.6–3, so f1 10 gives 3 and f1 1 gives 0.6.
                    VanillaFx.HitEffect(def, a, Mathf.Clamp(f1 / 2f, 0.6f, 3f));
                    ElementFx.Impact(def, a, Mathf.Clamp(f1 / 2f, 0.6f, 3f));
                    break;
                case FxType.Zone:
                    // ThorsWrath is checked first. Dark zones use DarkFx only when nothing is
                    // attached, and dark zones that follow a character fall to the generic Zone.
                    if (def != null && def.Kind == SpellKind.ThorsWrath) LightningFx.Storm(attach, a, f1, f2);
                    else if (IsDark(def) && attach == null) DarkFx.Zone(a, f1, f2);   // floor pools sit where they were cast
                    else Zone(c, a, f1, f2, attach);
                    VanillaFx.HitSound(def, a);
                    break;
                case FxType.Wall: Wall(c, a, b, f1, f2); VanillaFx.HitSound(def, a); break;
                case FxType.Meteor: Meteor(def, c, a, f1, f2); break;
                case FxType.Beam:
                    // DarkFx.Drain takes attach2 first and attach second, the reverse of the order
                    // Beam receives them.
                    if (IsDark(def)) DarkFx.Drain(attach2, attach, f2);
                    else Beam(c, attach, attach2, f2);
                    break;
                case FxType.Aura:
                    if (IsDark(def)) DarkFx.Curse(attach, f2); else Aura(c, attach, f1, f2);
                    // The aura sound needs a character, because its position comes from that
                    // character.
                    if (attach != null) VanillaFx.HitSound(def, attach.GetCenterPoint());
                    break;
                case FxType.Vortex: Vortex(c, a, b, f1, f2); break;
                case FxType.Blink: LightningFx.Blink(a, b); VanillaFx.HitSound(def, b); break;
                case FxType.Fizzle:
                    GameFx.Spawn("vfx_firetree_regrow", a, Quaternion.identity, 0.5f, null, 0.5f);
                    Sfx.Play(Sfx.Fizzle, a);
                    ElementFx.Muzzle(def, a);
                    break;
                case FxType.Cast:
                    DarkFx.CastSigil(a, def != null ? def.Color : c);
                    // The game cast sound plays only when there is a definition and Sfx.ForCast
                    // returns false. Otherwise Echo plays, which also covers a null definition.
                    if (def != null && !Sfx.ForCast(def, a + Vector3.up))
                        VanillaFx.CastSound(def, a + Vector3.up);
                    else
                        Sfx.Echo(def, a + Vector3.up);
                    break;
                case FxType.Harvest:
                    // instant at cast so the field is already there when placement ends
                    var p = attach as Player;
                    if (p != null) Auras.AddHarvest(p.GetPlayerID(), f1, f2, f3);
                    Zone(c, a, f1, f2, attach);
                    break;
            }
        }

        /// <summary>
        /// Hand-made projectile, used when no game projectile could be spawned.
        /// </summary>
        private static void Projectile(int id, Color c, Vector3 from, Vector3 dir, float speed, float range)
        {
            // The sphere lives range/speed plus 0.2 s, and speeds under 1 count as 1.
            var go = Sphere(from, c, 0.35f, 6f, range / Mathf.Max(1f, speed) + 0.2f);
            go.AddComponent<FxMover>().Velocity = dir.normalized * speed;
            if (id != 0) Remember(id, go);
        }

        /// <summary>
        /// Maps a projectile id to its effect object. A destroyed Unity object compares equal to
        /// null, which is what the pruning in Remember relies on.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Projectiles = new Dictionary<int, GameObject>();

        private static void Remember(int id, GameObject go)
        {
            // Pruning runs only above 48 entries and drops only destroyed objects, so live entries
            // can push the count higher. Keys are collected first because a dictionary cannot
            // change while it is enumerated.
            if (Projectiles.Count > 48)
            {
                var dead = new List<int>();
                foreach (var kv in Projectiles) if (kv.Value == null) dead.Add(kv.Key);
                foreach (var k in dead) Projectiles.Remove(k);
            }
            // A repeated id overwrites the entry without destroying the earlier object.
            Projectiles[id] = go;
        }

        private static void ImpactRemoveOnly(int id)
        {
            // An id of 0, or an id that is not tracked, does nothing.
            if (id == 0) return;
            GameObject go;
            if (!Projectiles.TryGetValue(id, out go)) return;
            if (go != null) Object.Destroy(go);
            Projectiles.Remove(id);
        }

        /// <summary>Expanding ring on the ground.</summary>
        public static void Burst(Color c, Vector3 at, float radius, float duration)
        {
            // The sphere grows from 0.3 to radius*2 (the diameter) over the duration, with its
            // light range at three times the radius.
            var go = Sphere(at, new Color(c.r, c.g, c.b, 0.55f), 0.3f, radius * 3f, duration);
            var grow = go.AddComponent<FxScaleFade>();
            grow.From = 0.3f; grow.To = radius * 2f; grow.Duration = duration;
        }

        /// <summary>Forked bolt, jagged between the two ends.</summary>
        public static void Bolt(Color c, Vector3 from, Vector3 to)
        {
            var lr = Line(new Color(c.r, c.g, c.b, 0.95f), 0.12f, 10);
            var dir = to - from;
            // The side axis is perpendicular to the bolt and to up. For a near-vertical bolt the
            // cross product is close to zero, so world right is used instead.
            var side = Vector3.Cross(dir.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            // Ten points sit at t = 0, 1/9 … 1. Both ends stay exact and the eight inner points
            // are jittered by up to 0.35 sideways and vertically.
            for (int i = 0; i < 10; i++)
            {
                float t = i / 9f;
                var p = from + dir * t;
                if (i > 0 && i < 9)
                    p += side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.35f, 0.35f);
                lr.SetPosition(i, p);
            }
            var l = lr.gameObject.AddComponent<Light>();
            // The line uses world-space positions, so moving the object only places the light at
            // the target end.
            lr.transform.position = to;
            l.color = c; l.range = 8f; l.intensity = 3f;
            var f = lr.gameObject.AddComponent<FxBoltFlicker>();
            f.From = from; f.To = to;
            Object.Destroy(lr.gameObject, 0.35f);
        }

        /// <summary>Short jagged line between two points.</summary>
        public static void ShortBolt(Color c, Vector3 from, Vector3 to, float width, float life)
        {
            var lr = Line(c, width, 5);
            var dir = to - from;
            var side = Vector3.Cross(dir.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            // The wobble grows with length at a quarter of the distance, so a 2-unit bolt jitters
            // up to ±0.5.
            float wob = dir.magnitude * 0.25f;
            for (int i = 0; i < 5; i++)
            {
                float t = i / 4f;
                var p = from + dir * t;
                if (i > 0 && i < 4)
                    p += side * Random.Range(-wob, wob) + Vector3.up * Random.Range(-wob, wob);
                lr.SetPosition(i, p);
            }
            Object.Destroy(lr.gameObject, life);
        }

        /// <summary>Flat circle on the ground that pulses while it lasts.</summary>
        private static void Zone(Color c, Vector3 at, float radius, float duration, Character follow)
        {
            // The sphere is squashed into a disc radius*2 wide and 0.15 high, with a light range
            // of 1.5 times the radius.
            var go = Sphere(at, new Color(c.r, c.g, c.b, 0.22f), 1f, radius * 1.5f, duration);
            go.transform.localScale = new Vector3(radius * 2f, 0.15f, radius * 2f);
            if (follow != null)
            {
                // A followed zone sits 0.2 above the character's root.
                var f = go.AddComponent<FxFollow>();
                f.Target = follow.transform;
                f.Offset = Vector3.up * 0.2f;
            }
            go.AddComponent<FxPulse>();
        }

        /// <summary>Row of upright segments.</summary>
        private static void Wall(Color c, Vector3 center, Vector3 axis, float length, float duration)
        {
            // The axis is flattened to horizontal, and a near-zero axis falls back to world right.
            axis.y = 0f;
            axis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.right;
            // There is one segment per unit of length, at least 3. Example: length 5 gives 5
            // segments.
            int n = Mathf.Max(3, Mathf.RoundToInt(length / 1f));
            for (int i = 0; i < n; i++)
            {
                // t runs from -0.5 to 0.5, so the row is centred on `center`.
                float t = n == 1 ? 0f : (i / (float)(n - 1)) - 0.5f;
                // Only even segments get a light (range 4). Range 0 skips the light.
                var go = Sphere(center + axis * (t * length) + Vector3.up * 0.8f, new Color(c.r, c.g, c.b, 0.6f), 1f, i % 2 == 0 ? 4f : 0f, duration);
                go.transform.localScale = new Vector3(0.9f, 1.8f, 0.9f);
                go.AddComponent<FxPulse>();
            }
        }

        /// <summary>Big sphere that drops and blows up after delay.</summary>
        private static void Meteor(SpellDef def, Color c, Vector3 at, float delay, float radius)
        {
            // The meteor starts 32 up and 7 off in x and z, about 33.5 units away. Its speed of
            // dist/delay makes it arrive at the delay, for example about 22.3 for a 1.5 s delay.
            // The delay is floored at 0.1.
            var from = at + new Vector3(7f, 32f, 7f);
            var dir = at - from;
            float dist = dir.magnitude;
            var go = VanillaFx.Projectile(def, from, dir / dist, dist / Mathf.Max(0.1f, delay), delay + 0.05f);
            if (go != null)
            {
                // Particle scaling is set to Hierarchy so the particles follow the 3.2× transform
                // scale.
                go.transform.localScale *= 3.2f;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main;
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var l in go.GetComponentsInChildren<Light>(true)) { l.range *= 3f; l.intensity *= 1.5f; }
            }
            else
            {
                Sphere(from, c, 1.6f, 15f, delay + 0.05f).AddComponent<FxMover>().Velocity = dir / Mathf.Max(0.1f, delay);
            }
            // The ground sigil is 2.2 times the radius across and lasts slightly past the drop.
            DarkFx.SigilQuad(null, at + Vector3.up * 0.08f, radius * 2.2f, new Color(1f, 0.5f, 0.15f, 0.8f), delay + 0.1f, 40f, null);
            var boom = new GameObject("GaldrMeteorBoom");
            // The explosion itself is left to FxDelayedBurst, which gets the same delay.
            boom.AddComponent<FxDelayedBurst>().Init(at, radius, delay, def);
        }

        private static void Beam(Color c, Character from, Character to, float duration)
        {
            // Both ends are needed, because FxBeam tracks the two transforms.
            if (from == null || to == null) return;
            var lr = Line(new Color(c.r, c.g, c.b, 0.85f), 0.15f, 2);
            var b = lr.gameObject.AddComponent<FxBeam>();
            // Until is an absolute time, measured against Time.time.
            b.From = from.transform; b.To = to.transform; b.Until = Time.time + duration;
        }

        /// <summary>Sphere around one character.</summary>
        private static void Aura(Color c, Character target, float size, float duration)
        {
            if (target == null) return;
            // The size is at least 1 unit.
            var go = Sphere(target.GetCenterPoint(), new Color(c.r, c.g, c.b, 0.2f), Mathf.Max(1f, size), 4f, duration);
            var f = go.AddComponent<FxFollow>();
            // The offset keeps the sphere at the character's centre height as the character moves.
            f.Target = target.transform; f.Offset = target.GetCenterPoint() - target.transform.position;
            go.AddComponent<FxPulse>();
        }

        /// <summary>Moving pulsing disc.</summary>
        private static void Vortex(Color c, Vector3 start, Vector3 velocity, float radius, float duration)
        {
            // The uniform size is replaced right away by a flattened shape, 2× radius wide and
            // 1.4× radius high.
            var go = Sphere(start + Vector3.up, new Color(c.r, c.g, c.b, 0.45f), radius * 2f, radius * 4f, duration);
            go.transform.localScale = new Vector3(radius * 2f, radius * 1.4f, radius * 2f);
            go.AddComponent<FxMover>().Velocity = velocity;
            go.AddComponent<FxPulse>();
        }

        // ------------------------------------------------------- game effects
        #region Game effects

        // Props the game ships.
        private static readonly string[] DarkMist = { "blob_aoe", "vfx_blob_attack", "oozebomb_explosion", "vfx_Poison" };
        /// <summary>
        /// This tint is used on mist props and on the Fear and SummonDraugr extras.
        /// </summary>
        public static readonly Color DarkTint = new Color(0.46f, 0.2f, 0.68f);
        public static readonly Color LifeTint = new Color(0.35f, 0.9f, 0.4f);
        // Frost hit props, tried in order.
        private static readonly string[] IceHit = { "vfx_ColdBall_Hit", "vfx_dragon_ice_hit", "fx_iceshard_hit", "vfx_frostarrow_hit" };
        private static readonly string[] IceNova = { "fx_fenring_icenova" };
        private static readonly string[] HealSmall = { "vfx_HealthUpgrade", "fx_shaman_protect" };
        private static readonly string[] HealBig = { "fx_shaman_protect", "vfx_HealthUpgrade" };

        /// <summary>
        /// Full list of every prefab name this file ever spawns, so a test can
        /// catch a typo without having to run the game.
        /// </summary>
        public static IEnumerable<string> GameFxNames()
        {
            // The literal names are joined by every entry of the prop arrays, so an array name may
            // appear twice.
            var names = new List<string> { "DvergerStaffHeal_aoe", "fx_Potion_fireresist",
                "fx_Potion_frostresist", "fx_fireball_staff_explosion", "fx_fireskeleton_nova",
                "fx_summon_spirit_spawn", "vfx_Burning", "vfx_Freezing", "vfx_FrostOrbs",
                "vfx_HealthUpgrade", "vfx_MeadHasty", "vfx_Potion_eitr_minor",
                "vfx_Potion_health_medium", "vfx_StaffShield", "vfx_firetree_regrow" };
            foreach (var set in new[] { DarkMist, IceHit, IceNova, HealSmall, HealBig }) names.AddRange(set);
            return names;
        }

        /// <summary>
        /// Spawns the first dark mist prop the game has, tinted dark.
        /// </summary>
        public static GameObject Mist(Vector3 at, float life, float scale, Transform follow = null)
        {
            // The first prop that spawns is returned, turned to a random yaw. Null means none of
            // them spawned.
            foreach (var n in DarkMist)
            {
                var go = GameFx.Spawn(n, at, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), life, follow, scale, DarkTint);
                if (go != null) return go;
            }
            return null;
        }

        /// <summary>
        /// Returns true only when game props fully replace the hand-made shapes. BurstExtra and the
        /// dark mist run before any case is checked, so they can add props even when this returns
        /// false.
        /// </summary>
        private static bool GameLook(FxType type, SpellDef def, Vector3 a, Vector3 b, float f1, float f2, Character attach)
        {
            if (def == null) return false;
            var kind = def.Kind;
            // The extras run for every burst with a definition, dark ones included.
            if (type == FxType.Burst) BurstExtra(def, a, f1);
            if (IsDark(def))
            {
                DarkMistFor(type, a, f1, f2, attach);
                // Dark spells always return false here, so Play still draws the DarkFx or shape
                // effect on top of the mist.
                return false;
            }
            switch (type)
            {
                case FxType.Wall:
                    // A row of the game's flame prop along the wall.
                    if (kind != SpellKind.FireWall || !GameFx.Has("vfx_Burning")) return false;
                    var axis = b.sqrMagnitude > 0.01f ? b.normalized : Vector3.right;
                    // The flame count is f1/1.1 clamped to 3–12, so a wall 8 long gets 7 flames.
                    int n = Mathf.Clamp(Mathf.RoundToInt(f1 / 1.1f), 3, 12);
                    for (int i = 0; i < n; i++)
                    {
                        var p = a + axis * ((i / (float)(n - 1) - 0.5f) * f1);
                        p.y = LightningFx.GroundY(p, a.y);   // the row follows the slope rather than floating across it
                        GameFx.Spawn("vfx_Burning", p, Quaternion.identity, f2, null, 1.5f);
                    }
                    VanillaFx.HitSound(def, a);
                    return true;
                case FxType.Vortex:
                    // Ring of flame props around a moving, spinning holder.
                    if (kind != SpellKind.FireStorm || !GameFx.Has("vfx_Burning")) return false;
                    // The holder moves and spins. Four flames sit at 90° steps, 0.45·f1 out, with
                    // a larger flame in the middle.
                    var holder = new GameObject("GaldrFireStorm");
                    holder.transform.position = a;
                    holder.AddComponent<FxMover>().Velocity = b;
                    holder.AddComponent<FxSpin>();
                    for (int i = 0; i < 4; i++)
                    {
                        var p = GameFx.Spawn("vfx_Burning", a, Quaternion.identity, f2, holder.transform, 1.8f);
                        if (p != null) p.transform.localPosition = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * (f1 * 0.45f);
                    }
                    GameFx.Spawn("vfx_Burning", a, Quaternion.identity, f2, holder.transform, 2.6f);
                    // The holder is kept 3 s past the effect duration.
                    Object.Destroy(holder, f2 + 3f);
                    return true;
                case FxType.Aura:
                    if (attach == null) return false;
                    if (kind == SpellKind.Freeze)
                    {
                        // Without the freezing prop the aura falls back to the shapes, and the
                        // frost hit is added only on success.
                        if (GameFx.On("vfx_Freezing", attach, f2, 1f) == null) return false;
                        GameFx.First(IceHit, attach.GetCenterPoint(), Quaternion.identity, 0.6f, null, 1f);
                        return true;
                    }
                    if (kind == SpellKind.IceArmor) return GameFx.On("vfx_FrostOrbs", attach, f2, 1f) != null;
                    if (kind == SpellKind.Regen) return GameFx.On("vfx_Potion_health_medium", attach, f2, 1f) != null;
                    if (kind == SpellKind.Ward)
                    {
                        // the shield bubble, tinted with the life colour
                        var go = GameFx.Spawn("vfx_StaffShield", attach.transform.position, attach.transform.rotation, f2, attach.transform, 1f, LifeTint);
                        if (go == null) return false;
                        // parented to the character, so it is lifted from the feet
                        go.transform.localPosition = Vector3.up * Mathf.Max(0.6f, attach.GetCenterPoint().y - attach.transform.position.y);
                        return true;
                    }
                    if (kind == SpellKind.Resurrect)
                    {
                        // The result depends only on the HealthUpgrade prop, not on this first
                        // one.
                        GameFx.On("vfx_Potion_health_medium", attach, f2, 1f);
                        return GameFx.On("vfx_HealthUpgrade", attach, 2f, 0.6f) != null;
                    }
                    if (kind == SpellKind.Phoenix)
                    {
                        GameFx.On("vfx_Burning", attach, f2, 1.2f);
                        return GameFx.On("DvergerStaffHeal_aoe", attach, f2, 1f) != null;
                    }
                    if (kind == SpellKind.BlessFire) return GameFx.On("fx_Potion_fireresist", attach, 2f, 1f) != null;
                    if (kind == SpellKind.BlessIce) return GameFx.On("fx_Potion_frostresist", attach, 2f, 1f) != null;
                    if (kind == SpellKind.BlessLife) return GameFx.On("vfx_Potion_health_medium", attach, 2f, 1f) != null;
                    if (kind == SpellKind.BlessLightning) return GameFx.On("vfx_MeadHasty", attach, 2f, 1f) != null;
                    return false;
                case FxType.Zone:
                    if (kind == SpellKind.EternalWinter || kind == SpellKind.IceStorm)
                    {
                        // Either prop being present is enough to go on.
                        if (!GameFx.Has(IceNova[0]) && !GameFx.Has(IceHit[0])) return false;
                        // the big ice nova lands first, then frost bursts scatter across the zone
                        GameFx.First(IceNova, a, Quaternion.identity, 1f, null, Mathf.Clamp(f1 / 5f, 1f, 2.5f));
                        var scatter = new GameObject("GaldrIceScatter") { transform = { position = a } }.AddComponent<FxScatter>();
                        scatter.Names = IceHit;
                        scatter.Radius = f1 * 0.85f;
                        scatter.Duration = f2;
                        // IceStorm scatters faster (every 0.22 s) than EternalWinter (every 0.4
                        // s).
                        scatter.Every = kind == SpellKind.IceStorm ? 0.22f : 0.4f;
                        scatter.Follow = attach != null ? attach.transform : null;
                        VanillaFx.HitSound(def, a);
                        return true;
                    }
                    if (kind == SpellKind.Phoenix)
                    {
                        return attach != null && GameFx.On("DvergerStaffHeal_aoe", attach, f2, Mathf.Clamp(f1 / 3f, 1f, 2f)) != null;
                    }
                    return false;
                case FxType.Burst:
                    if (def.Element == Element.Ice && kind != SpellKind.EternalWinter)
                        return GameFx.First(IceNova, a, Quaternion.identity, 1f, null, Mathf.Clamp(f1 / 4f, 0.6f, 2f)) != null;
                    if (def.Element == Element.Life || kind == SpellKind.Resurrect)
                        return GameFx.First(f1 >= 4f ? HealBig : HealSmall, a, Quaternion.identity, 1.2f, null, Mathf.Clamp(f1 / 8f, 0.5f, 1f)) != null;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Extra game props that go out with some bursts.</summary>
        private static void BurstExtra(SpellDef def, Vector3 a, float f1)
        {
            switch (def.Kind)
            {
                case SpellKind.Explosion:
                    GameFx.Spawn("fx_fireskeleton_nova", a, Quaternion.identity, 1f, null, Mathf.Clamp(f1 / 2.5f, 1f, 2.5f));
                    // Any camera error is swallowed, so the shake never stops the effect.
                    try { if (GameCamera.instance != null) GameCamera.instance.AddShake(a, 25f, 1.2f, false); }
                    catch { }
                    break;
                case SpellKind.Fear:
                    GameFx.Spawn("fx_fireskeleton_nova", a, Quaternion.identity, 1f, null, Mathf.Clamp(f1 / 2.5f, 1f, 2.5f), DarkTint);
                    break;
                case SpellKind.SummonDraugr:
                    GameFx.Spawn("fx_summon_spirit_spawn", a, Quaternion.identity, 1.5f, null, 1f, DarkTint);
                    break;
            }
        }

        private static void DarkMistFor(FxType type, Vector3 a, float f1, float f2, Character attach)
        {
            switch (type)
            {
                case FxType.Zone:
                    // Zones attached to a character get no mist here.
                    if (attach != null) return;
                    // a drifting mist field inside the circle plus one mist puff
                    var dome = new GameObject("GaldrDarkMist") { transform = { position = a } }.AddComponent<FxMistField>();
                    // The mist field covers 80% of the zone radius.
                    dome.Radius = f1 * 0.8f; dome.Duration = f2;
                    Mist(a, Mathf.Min(3f, f2), Mathf.Clamp(f1 / 3f, 1f, 2.5f));
                    break;
                case FxType.Aura:
                    if (attach != null) Mist(attach.transform.position, f2, 0.8f, attach.transform);
                    break;
                case FxType.Burst:
                    Mist(a, 1.2f, Mathf.Clamp(f1 / 2.5f, 0.8f, 2.5f));
                    break;
            }
        }

        /// <summary>
        /// A spell counts when it is the element itself, or a hybrid whose element pair includes
        /// it.
        /// </summary>
        private static bool IsLightning(SpellDef d) { return d != null && (d.Element == Element.Lightning || (d.IsHybrid && (d.HybA == Element.Lightning || d.HybB == Element.Lightning))); }
        private static bool IsDark(SpellDef d) { return d != null && (d.Element == Element.Dark || (d.IsHybrid && (d.HybA == Element.Dark || d.HybB == Element.Dark))); }

        #endregion
    }

    /// <summary>Releases a material that was created here.</summary>
    public class FxOwnMat : MonoBehaviour
    {
        public Material Mat;
        /// <summary>
        /// The material is destroyed here because destroying the GameObject leaves the material
        /// alive.
        /// </summary>
        void OnDestroy() { if (Mat != null) Object.Destroy(Mat); }
    }

    /// <summary>Moves its object at a fixed velocity.</summary>
    public class FxMover : MonoBehaviour
    {
        public Vector3 Velocity;
        /// <summary>
        /// Scaling by deltaTime makes the speed units per second, whatever the frame rate.
        /// </summary>
        void Update() { transform.position += Velocity * Time.deltaTime; }
    }
}
