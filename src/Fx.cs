/*
 * Builds short-lived spell visuals in Unity from spheres, line renderers and point lights,
 * alongside calls into VanillaFx, ElementFx and DarkFx. Play is the single entry point. It
 * switches on FxType and calls either those helpers or one of the local builders. Each builder
 * creates a GameObject, attaches one of the small MonoBehaviours at the bottom of the file to
 * animate it, and usually schedules its destruction. One shader is looked up and cached for every
 * material. Projectile visuals are kept by id so a later Impact with the same id can remove them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Эффекты каста. Только шар, кольцо и вспышка света.
    /// </summary>
    public static class Visuals
    {
        static Shader _shader;
        /// <summary>
        /// Set after the first search even when nothing was found, so a failed lookup is never
        /// repeated and later calls get null at once.
        /// </summary>
        static bool _shaderSearched;

        static Shader FindShader()
        {
            if (_shaderSearched) return _shader;
            _shaderSearched = true;
            // Candidates are tried in order and the first one found wins.
            var names = new[] { "Sprites/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended", "Standard" };
            foreach (var n in names)
            {
                _shader = Shader.Find(n);
                if (_shader != null) { Plugin.Log.LogInfo("Шейдер визуала: " + n); break; }
            }
            if (_shader == null) Plugin.Log.LogWarning("Шейдер визуала не найден, будет только свет");
            return _shader;
        }

        public static Material NewMat(Color c)
        {
            var sh = FindShader();
            // Callers must handle null. Sphere then hides the mesh and keeps only the light, and
            // Line keeps its default material.
            if (sh == null) return null;
            return new Material(sh) { color = c };
        }

        /// <summary>
        /// When life &lt;= 0 the object is never auto-destroyed, and the caller or an attached
        /// component must remove it. A Light is added only when lightRange &gt; 0. Its colour is
        /// forced opaque, while the mesh keeps the passed alpha.
        /// </summary>
        public static GameObject Sphere(Vector3 pos, Color c, float size, float lightRange, float life)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "GaldrFx";
            var col = go.GetComponent<Collider>();
            // The primitive's collider is removed so the visual takes no part in physics.
            if (col != null) Object.Destroy(col);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            var rend = go.GetComponent<MeshRenderer>();
            var m = NewMat(c);
            if (m != null) rend.material = m; else rend.enabled = false;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            if (lightRange > 0f)
            {
                var light = go.AddComponent<Light>();
                light.color = new Color(c.r, c.g, c.b, 1f);
                light.range = lightRange;
                light.intensity = 2.5f;
                light.shadows = LightShadows.None;
            }
            if (life > 0f) Object.Destroy(go, life);
            return go;
        }

        /// <summary>
        /// Creates an unparented world-space line with the given point count and an end width of
        /// 60% of the start. The caller must fill every position and destroy the object.
        /// </summary>
        static LineRenderer Line(Color c, float width, int points)
        {
            var go = new GameObject("GaldrLine");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = points;
            lr.startWidth = width;
            lr.endWidth = width * 0.6f;
            lr.useWorldSpace = true;
            var m = NewMat(c);
            if (m != null) lr.material = m;
            lr.startColor = c;
            lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        /// <summary>
        /// Keyed by projectile id, and id 0 means untracked. An entry stays after its object
        /// self-destructs until an impact with that id arrives, which is why removal checks the
        /// object for null.
        /// </summary>
        static readonly Dictionary<int, GameObject> Projectiles = new Dictionary<int, GameObject>();

        /// <summary>Единый диспетчер визуала.</summary>
        public static void Play(FxType type, SpellDef def, Vector3 a, Vector3 b, float f1, float f2, float f3,
            Character attach, int id, Character attach2 = null)
        {
            // f1, f2 and f3 mean different things per type. For Projectile they are speed and
            // range, for Zone radius and duration, for Meteor delay and radius.
            var color = def != null ? def.Color : Color.white;
            switch (type)
            {
                case FxType.Projectile:
                    VanillaFx.CastEffect(def, a, b);
                    // Lifetime is range / speed + 0.3, with speed floored at 1. For example, speed
                    // 15 and range 30 give 2.3 s. The local sphere is built only when VanillaFx
                    // returns nothing.
                    var projVfx = VanillaFx.Projectile(def, a, b, f1, f2 / Mathf.Max(1f, f1) + 0.3f);
                    if (projVfx != null) { if (id != 0) Projectiles[id] = projVfx; break; }
                    Projectile(id, color, a, b, f1, f2);
                    break;
                case FxType.Impact:
                    ImpactRemoveOnly(id);
                    // A non-positive f1 falls back to scale 1. ElementFx gets double the scale, so
                    // f1 = 1.5 gives 1.5 and 3.
                    VanillaFx.HitEffect(def, a, f1 > 0 ? f1 : 1f);
                    ElementFx.Impact(def, a, f1 > 0 ? f1 * 2f : 1f);
                    break;
                case FxType.Bolt:
                    Bolt(color, a, b);
                    VanillaFx.HitEffect(def, b, 0.7f);
                    ElementFx.Impact(def, b, 0.7f);
                    break;
                case FxType.Burst:
                    // Scale is half of f1, clamped to 0.6..3. So f1 = 8 gives 3, and f1 = 1 gives
                    // 0.6.
                    VanillaFx.HitEffect(def, a, Mathf.Clamp(f1 / 2f, 0.6f, 3f));
                    ElementFx.Impact(def, a, Mathf.Clamp(f1 / 2f, 0.6f, 3f));
                    break;
                case FxType.Zone:
                    // DarkFx handles only unattached dark zones. An attached dark zone still uses
                    // the local Zone so it can follow its character.
                    if (IsDark(def) && attach == null) DarkFx.Zone(a, f1, f2);
                    else Zone(color, a, f1, f2, attach);
                    VanillaFx.HitSound(def, a);
                    break;
                case FxType.Wall:
                    Wall(color, a, b, f1, f2);
                    VanillaFx.HitSound(def, a);
                    break;
                case FxType.Meteor:
                    Meteor(def, color, a, f1, f2);
                    break;
                case FxType.Beam:
                    // DarkFx.Drain receives attach2 first, while the local Beam draws from attach
                    // to attach2.
                    if (IsDark(def))
                        DarkFx.Drain(attach2, attach, f2);
                    else Beam(color, attach, attach2, f2);
                    break;
                case FxType.Aura:
                    if (IsDark(def)) DarkFx.Curse(attach, f2);
                    else Aura(color, attach, f1, f2);
                    if (attach != null) VanillaFx.HitSound(def, attach.GetCenterPoint());
                    break;
                case FxType.Vortex:
                    Vortex(color, a, b, f1, f2);
                    break;
                case FxType.Blink:
                    // A teleport is shown as bursts at both ends joined by a bolt.
                    Burst(color, a, 1.2f, 0.4f);
                    Burst(color, b, 1.2f, 0.4f);
                    Bolt(color, a, b);
                    break;
                case FxType.Cast:
                    DarkFx.CastSigil(a, def != null ? def.Color : color);
                    if (def != null) VanillaFx.CastSound(def, a + Vector3.up);
                    break;
                case FxType.Harvest:
                    // The harvest is registered only when the attached character is a Player. The
                    // ring is drawn for any character.
                    if (attach is Player hp) Auras.AddHarvest(hp.GetPlayerID(), f1, f2, f3);
                    Zone(color, a, f1, f2, attach);
                    break;
            }
        }

        /// <summary>
        /// True for a Dark element or a hybrid with either half Dark. A null def is not dark.
        /// </summary>
        static bool IsDark(SpellDef d) =>
            d != null && (d.Element == Element.Dark || (d.IsHybrid && (d.HybA == Element.Dark || d.HybB == Element.Dark)));

        /// <summary>
        /// b arrives as a direction, and only its orientation counts because it is normalized.
        /// Lifetime is range / speed + 0.2, so speed 20 and range 40 give 2.2 s.
        /// </summary>
        static void Projectile(int id, Color c, Vector3 from, Vector3 dir, float speed, float range)
        {
            var go = Sphere(from, c, 0.35f, 6f, range / Mathf.Max(1f, speed) + 0.2f);
            var mover = go.AddComponent<FxMover>();
            mover.Velocity = dir.normalized * speed;
            if (id != 0) Projectiles[id] = go;
        }

        /// <summary>Убирает шар снаряда при попадании.</summary>
        static void ImpactRemoveOnly(int id)
        {
            // Does nothing for id 0 or an unknown id.
            if (id == 0 || !Projectiles.TryGetValue(id, out var go)) return;
            if (go != null) Object.Destroy(go);
            Projectiles.Remove(id);
        }

        static void Impact(int id, Color c, Vector3 at, float radius)
        {
            if (id != 0 && Projectiles.TryGetValue(id, out var go))
            {
                if (go != null) Object.Destroy(go);
                Projectiles.Remove(id);
            }
            // Radius is floored at 0.8, so 0.5 becomes 0.8.
            Burst(c, at, Mathf.Max(0.8f, radius), 0.45f);
        }

        // ---------- примитивы ----------

        public static void Burst(Color c, Vector3 at, float radius, float duration)
        {
            // The sphere starts at 0.3 with a light range of three radii. FxScaleFade grows it to
            // a diameter of two radii while fading it. For radius 1.2 and duration 0.4 it grows
            // from 0.3 to 2.4 in 0.4 s, with light range 3.6.
            var go = Sphere(at, new Color(c.r, c.g, c.b, 0.55f), 0.3f, radius * 3f, duration);
            var grow = go.AddComponent<FxScaleFade>();
            grow.From = 0.3f; grow.To = radius * 2f; grow.Duration = duration;
        }

        public static void Bolt(Color c, Vector3 from, Vector3 to)
        {
            const int seg = 10;
            var lr = Line(new Color(c.r, c.g, c.b, 0.95f), 0.12f, seg);
            var dir = to - from;
            // When the bolt is vertical the cross product with up is near zero, so a fixed
            // sideways axis is used instead.
            Vector3 perp = Vector3.Cross(dir.normalized, Vector3.up);
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            for (int i = 0; i < seg; i++)
            {
                float k = i / (float)(seg - 1);
                Vector3 p = from + dir * k;
                // The endpoints stay exact, and the inner points jitter up to 0.35 sideways and
                // vertically.
                if (i > 0 && i < seg - 1)
                    p += perp * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.35f, 0.35f);
                lr.SetPosition(i, p);
            }
            var light = lr.gameObject.AddComponent<Light>();
            // The line is in world space, so moving the transform only places the light at the
            // target.
            lr.gameObject.transform.position = to;
            light.color = c;
            light.range = 8f;
            light.intensity = 3f;
            // FxBoltFlicker narrows the bolt over 0.35 s, matching the destroy delay below.
            var flicker = lr.gameObject.AddComponent<FxBoltFlicker>();
            flicker.From = from; flicker.To = to;
            Object.Destroy(lr.gameObject, 0.35f);
        }

        public static void ShortBolt(Color c, Vector3 from, Vector3 to, float width, float life)
        {
            const int seg = 5;
            var lr = Line(c, width, seg);
            var dir = to - from;
            Vector3 perp = Vector3.Cross(dir.normalized, Vector3.up);
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            // Jitter scales with length at a quarter of it, so a 2-unit bolt jitters by up to 0.5.
            // This bolt has no light or flicker.
            var bV = dir.magnitude * 0.25f;
            for (int i = 0; i < seg; i++)
            {
                float k = i / (float)(seg - 1);
                Vector3 p = from + dir * k;
                if (i > 0 && i < seg - 1)
                    p += perp * Random.Range(-bV, bV) + Vector3.up * Random.Range(-bV, bV);
                lr.SetPosition(i, p);
            }
            Object.Destroy(lr.gameObject, life);
        }

        static void Zone(Color c, Vector3 at, float radius, float duration, Character follow)
        {
            // A flattened disc with diameter 2 × radius and height 0.15, at alpha 0.22. Its light
            // range is 1.5 × radius.
            var go = Sphere(at, new Color(c.r, c.g, c.b, 0.22f), 1f, radius * 1.5f, duration);
            go.transform.localScale = new Vector3(radius * 2f, 0.15f, radius * 2f);
            if (follow != null)
            {
                var f = go.AddComponent<FxFollow>();
                f.Target = follow.transform;
                f.Offset = Vector3.up * 0.2f;
            }
            go.AddComponent<FxPulse>();
        }

        static void Wall(Color c, Vector3 center, Vector3 axis, float length, float duration)
        {
            axis.y = 0f;
            // The axis is projected onto the ground, with a fixed fallback when it is vertical or
            // zero.
            axis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.right;
            // There is one pillar per unit of length, at least three. Length 5 gives pillars at
            // fractions -0.5, -0.25, 0, 0.25 and 0.5 of the length, centred on center.
            int parts = Mathf.Max(3, Mathf.RoundToInt(length / 1f));
            for (int i = 0; i < parts; i++)
            {
                float k = parts == 1 ? 0f : (i / (float)(parts - 1) - 0.5f);
                var go = Sphere(center + axis * (k * length) + Vector3.up * 0.8f,
                    new Color(c.r, c.g, c.b, 0.6f), 1f, i % 2 == 0 ? 4f : 0f, duration);
                go.transform.localScale = new Vector3(0.9f, 1.8f, 0.9f);
                go.AddComponent<FxPulse>();
            }
        }

        static void Meteor(SpellDef def, Color c, Vector3 at, float delay, float radius)
        {
            // 1. падающий огненный шар
            var start = at + new Vector3(4f, 25f, 4f);
            var meteor = Sphere(start, c, 1.6f, 15f, delay + 0.05f);
            // The velocity makes the ball reach the target exactly when the delay ends. Delay 1
            // gives (-4, -25, -4) per second. The delay is floored at 0.1 to avoid dividing by
            // zero.
            meteor.AddComponent<FxMover>().Velocity = (at - start) / Mathf.Max(0.1f, delay);
            // 2. радиус приземления — сразу
            Zone(c, at, radius, delay, null);
            // 3. взрыв по истечении таймера
            var go = new GameObject("GaldrMeteorBoom");
            var d = go.AddComponent<FxDelayedBurst>();
            d.Init(c, at, radius, delay, def);
        }

        static void Beam(Color c, Character from, Character to, float duration)
        {
            if (from == null || to == null) return;
            // Two points only. FxBeam moves the ends every frame and destroys the line, so no
            // lifetime is scheduled here.
            var lr = Line(new Color(c.r, c.g, c.b, 0.85f), 0.15f, 2);
            var f = lr.gameObject.AddComponent<FxBeam>();
            f.From = from.transform;
            f.To = to.transform;
            f.Until = Time.time + duration;
        }

        static void Aura(Color c, Character target, float size, float duration)
        {
            if (target == null) return;
            var go = Sphere(target.GetCenterPoint(), new Color(c.r, c.g, c.b, 0.2f), Mathf.Max(1f, size), 4f, duration);
            var f = go.AddComponent<FxFollow>();
            f.Target = target.transform;
            // The offset is taken once from the centre point, so the aura stays at chest height
            // while following.
            f.Offset = target.GetCenterPoint() - target.transform.position;
            go.AddComponent<FxPulse>();
        }

        static void Vortex(Color c, Vector3 start, Vector3 velocity, float radius, float duration)
        {
            var go = Sphere(start + Vector3.up, new Color(c.r, c.g, c.b, 0.45f), radius * 2f, radius * 4f, duration);
            // An ellipsoid raised one unit, 2 × radius wide and 1.4 × radius tall, moving at the
            // given velocity until its lifetime ends.
            go.transform.localScale = new Vector3(radius * 2f, radius * 1.4f, radius * 2f);
            var m = go.AddComponent<FxMover>();
            m.Velocity = velocity;
            go.AddComponent<FxPulse>();
        }
    }

    public class FxMover : MonoBehaviour
    {
        public Vector3 Velocity;
        /// <summary>
        /// Scaled by frame time, so the speed is per second and independent of frame rate.
        /// </summary>
        void Update() => transform.position += Velocity * Time.deltaTime;
    }

    public class FxBoltFlicker : MonoBehaviour
    {
        public Vector3 From;
        public Vector3 To;
        LineRenderer _lr;
        float _t, _next, _w;

        void Start()
        {
            _lr = GetComponent<LineRenderer>();
            // Caches the initial width, which all later narrowing is relative to.
            if (_lr != null) _w = _lr.startWidth;
        }

        void Update()
        {
            if (_lr == null) return;
            _t += Time.deltaTime;
            // Сужается за 0.35 с.
            float k = Mathf.Clamp01(1f - _t / 0.35f);
            // Width shrinks from 100% to 40% of the original over 0.35 s, then holds.
            _lr.startWidth = _w * (0.4f + 0.6f * k);
            _lr.endWidth = _lr.startWidth * 0.6f;
            // _next starts at 0, so the first Update re-jitters at once. After that it re-jitters
            // every 0.04 s.
            if (Time.time < _next) return;
            _next = Time.time + 0.04f;
            int n = _lr.positionCount;
            Vector3 dir = To - From;
            Vector3 perp = Vector3.Cross(dir.normalized, Vector3.up);
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            for (int i = 0; i < n; i++)
            {
                // The n > 1 guard avoids dividing by zero for a single-point line.
                float k2 = n > 1 ? i / (float)(n - 1) : 0f;
                Vector3 p = From + dir * k2;
                if (i > 0 && i < n - 1)
                    p += perp * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.35f, 0.35f);
                _lr.SetPosition(i, p);
            }
        }
    }

    public class FxScaleFade : MonoBehaviour
    {
        public float From, To, Duration;
        float _t;
        Renderer _r;
        Light _l;
        float _lightStart;

        void Start()
        {
            _r = GetComponent<Renderer>();
            _l = GetComponent<Light>();
            if (_l != null) _lightStart = _l.intensity;
        }

        void Update()
        {
            _t += Time.deltaTime;
            // Duration is floored at 0.01, so a zero duration completes in one frame without
            // dividing by zero.
            float k = Mathf.Clamp01(_t / Mathf.Max(0.01f, Duration));
            transform.localScale = Vector3.one * Mathf.Lerp(From, To, k);
            if (_r != null && _r.material != null)
            {
                var c = _r.material.color;
                // Alpha falls linearly from 0.55, the value Burst starts with, to 0. The light
                // fades to zero in step with it.
                c.a = (1f - k) * 0.55f;
                _r.material.color = c;
            }
            if (_l != null) _l.intensity = _lightStart * (1f - k);
        }
    }

    public class FxPulse : MonoBehaviour
    {
        Light _l;
        float _base;
        float _seed;
        void Start()
        {
            _l = GetComponent<Light>();
            if (_l != null) _base = _l.intensity;
            _seed = Random.value * 10f;
        }
        void Update()
        {
            // Intensity swings between 50% and 100% of the start value. The random phase keeps
            // several pulsing objects out of sync.
            if (_l != null) _l.intensity = _base * (0.75f + 0.25f * Mathf.Sin(Time.time * 6f + _seed));
        }
    }

    public class FxFollow : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;
        void LateUpdate()
        {
            // Runs in LateUpdate, after the target has moved this frame. The effect is removed
            // once the target is destroyed.
            if (Target == null) { Object.Destroy(gameObject); return; }
            transform.position = Target.position + Offset;
        }
    }

    public class FxBeam : MonoBehaviour
    {
        public Transform From, To;
        public float Until;
        LineRenderer _lr;
        void Start() => _lr = GetComponent<LineRenderer>();
        void LateUpdate()
        {
            // Destroys itself when either end is gone or the deadline from Beam has passed.
            if (From == null || To == null || Time.time > Until) { Object.Destroy(gameObject); return; }
            // The source end is lifted 1.3 and the target end 1, to sit near body height.
            _lr.SetPosition(0, From.position + Vector3.up * 1.3f);
            _lr.SetPosition(1, To.position + Vector3.up * 1f);
        }
    }

    public class FxDelayedBurst : MonoBehaviour
    {
        Color _c;
        Vector3 _at;
        float _radius;
        float _at_time;
        SpellDef _def;

        public void Init(Color c, Vector3 at, float radius, float delay, SpellDef def)
        {
            _c = c; _at = at; _radius = radius; _at_time = Time.time + delay; _def = def;
        }

        void Update()
        {
            // Polls each frame until the stored time. It then fires the hit effects once and
            // removes itself.
            if (Time.time < _at_time) return;
            VanillaFx.HitEffect(_def, _at, 2.5f);
            ElementFx.Impact(_def, _at, 3f);
            Object.Destroy(gameObject);
        }
    }
}
