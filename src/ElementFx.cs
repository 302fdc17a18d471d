/*
 * Spawns short-lived visuals for spells: launch flashes, per-element impact bursts and a spark
 * that flies to a character. Muzzle and Impact choose colours or elements and call Play, which
 * combines Flash, Particles, crackle objects and DarkFx helpers at a world position. Mat and Dot
 * lazily build one cached material with a generated soft round texture that every particle
 * renderer here shares. The objects that Particles, Flash and FxCrackle create schedule their own
 * destruction. FxLightFade and FxCrackle animate their lights every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Светящаяся искра, летящая по дуге к персонажу и оставляющая короткий след.
    public class FxMote : MonoBehaviour
    {
        /// <summary>
        /// Start point of the arc; it must be set before Start runs, because Start moves the mote
        /// here.
        /// </summary>
        public Vector3 From;
        public Character To;
        public Color Color;
        private float _t;
        private Vector3 _curve;
        private TrailRenderer _tr;

        private void Start()
        {
            transform.position = From;
            // Chosen once, so the arc stays fixed while the target moves. It is biased upward but
            // can still dip: a straight-down sphere point gives (0, -0.4, 0).
            _curve = UnityEngine.Random.onUnitSphere * 0.8f + Vector3.up * 0.4f;
            _tr = gameObject.AddComponent<TrailRenderer>();
            _tr.time = 0.25f;
            _tr.widthMultiplier = 0.06f;
            _tr.material = DarkFx.LineMat();
            _tr.startColor = Color;
            // Same hue with zero alpha, so the trail fades toward its tail.
            _tr.endColor = new Color(Color.r, Color.g, Color.b, 0f);
            _tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            if (To == null) { Destroy(gameObject); return; }
            // _t runs from 0 to 1 over 0.55 s, whatever the frame rate.
            _t += Time.deltaTime / 0.55f;
            Vector3 target = To.GetCenterPoint();
            // The control point is rebuilt every frame from the target's current centre, so a
            // moving character is tracked.
            Vector3 ctrl = Vector3.Lerp(From, target, 0.5f) + _curve;
            float k = Mathf.Clamp01(_t);
            // Quadratic Bezier by nested lerps. At k = 0.5 the mote sits at 0.25·From + 0.5·ctrl +
            // 0.25·target.
            transform.position = Vector3.Lerp(Vector3.Lerp(From, ctrl, k), Vector3.Lerp(ctrl, target, k), k);
            // The 0.25 s delay matches the trail time, so the trail finishes fading. Meanwhile k
            // stays clamped at 1, which holds the mote on the target.
            if (_t >= 1f) Destroy(gameObject, 0.25f);
        }
    }

    // Визуал удара по стихиям: огонь, молния, лёд, тьма, жизнь. Размер задаёт scale.
    public static class ElementFx
    {
        private static Material _mat;
        private static Texture2D _dot;

        /// <summary>
        /// Returns null when none of the shaders exist, and callers then keep the renderer's
        /// default material.
        /// </summary>
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            Shader s = null;
            string[] names = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "Unlit/Transparent" };
            // Tries the names in order and keeps the first shader found.
            for (int i = 0; i < names.Length && s == null; i++) s = Shader.Find(names[i]);
            if (s == null) return null;
            _mat = new Material(s);
            _mat.mainTexture = Dot();
            return _mat;
        }

        // Мягкая круглая капля: без неё квадратная частица даёт геометрический пиксельный «шахматный» вид.
        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            _dot = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps pixel centres into [-1, 1]; pixel 0 gives u = 0.5/32·2 - 1 = -0.96875.
                    float u = (x + 0.5f) / n * 2f - 1f;
                    float v = (y + 0.5f) / n * 2f - 1f;
                    // Alpha is one minus the distance from centre, clamped and then squared. It is
                    // near 1 in the middle and reaches 0 at the inscribed circle and in the
                    // corners.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    a *= a;
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // SetPixel changes do not show until Apply uploads them.
            _dot.Apply();
            return _dot;
        }

        private static void Particles(Vector3 at, Color c1, Color c2, int count, float speed, float size,
            float life, float gravity, bool stretch)
        {
            GameObject g = new GameObject("GaldrParticles");
            g.transform.position = at;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stopped and cleared before main settings change, since Unity rejects setting
            // duration on a playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.3f;
            main.loop = false;
            main.playOnAwake = false;
            // life, speed and size are maxima; each particle picks a value between a fraction of
            // the maximum and the maximum.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.35f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Ten particles of headroom, so the burst is never cut short by the cap.
            main.maxParticles = count + 10;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // Emission comes only from a single burst of count particles at time 0.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.15f;

            // Сначала яркая (накал), к концу гаснет.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each particle shrinks linearly to 20% of its start size over its lifetime.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            var pr = g.GetComponent<ParticleSystemRenderer>();
            Material m = Mat();
            if (m != null) pr.material = m;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Stretch draws particles as streaks along their velocity.
            if (stretch) { pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.04f; pr.lengthScale = 1.5f; }

            ps.Play();
            // Kept alive 0.8 s past the longest particle lifetime.
            UnityEngine.Object.Destroy(g, life + 0.8f);
        }
        // Свет в точке удара: вспышка с затуханием.
        private static void Flash(Vector3 at, Color c, float range, float intensity, float time)
        {
            GameObject g = new GameObject("GaldrFlash") { transform = { position = at } };
            Light l = g.AddComponent<Light>();
            l.color = c; l.range = range; l.intensity = intensity;
            l.shadows = LightShadows.None;
            g.AddComponent<FxLightFade>().Duration = time;
            // Removed just after FxLightFade has brought the intensity to zero.
            UnityEngine.Object.Destroy(g, time + 0.05f);
        }

        // A small flash in the spell's colour at the hand, at launch and on a fizzle.
        public static void Muzzle(SpellDef def, Vector3 at)
        {
            // A null def falls back to white.
            Color c = def != null ? def.Color : Color.white;
            Flash(at, c, 3f, 2f, 0.2f);
            Particles(at, Color.Lerp(c, Color.white, 0.5f), c, 12, 3f, 0.1f, 0.3f, 0f, true);
        }

        // Гибрид показывает обе свои стихии, вторую чуть меньше.
        public static void Impact(SpellDef def, Vector3 at, float scale = 1f)
        {
            if (def == null) return;
            // The return keeps def.Element from also playing for hybrids.
            if (def.IsHybrid) { Play(def.HybA, at, scale); Play(def.HybB, at, scale * 0.8f); return; }
            Play(def.Element, at, scale);
        }

        public static void Play(Element el, Vector3 at, float scale)
        {
            float k = Mathf.Clamp(scale, 0.5f, 4f);
            // n is only 1 or 2. For k = 1, the lerp gives 1.21 and n = 1. At k = 4 it gives 2.5,
            // and Mathf.RoundToInt rounds half to even, so n = 2.
            int n = Mathf.RoundToInt(Mathf.Lerp(1, 2.5f, (k - 0.5f) / 3.5f));
            switch (el)
            {
                case Element.Fire:
                    Flash(at, new Color(1f, 0.55f, 0.2f), 7f * k, 4f, 0.35f);
                    // Negative gravity makes these particles drift upward.
                    Particles(at, new Color(1f, 0.85f, 0.3f), new Color(1f, 0.35f, 0.05f), 35 * n, 5f * k, 0.45f * k, 0.55f, -0.15f, false);
                    Particles(at, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.5f, 0.1f), 25 * n, 9f * k, 0.12f, 0.8f, 0.8f, true);
                    DarkFx.FireExtra(at, k);
                    break;
                case Element.Lightning:
                    Flash(at, new Color(0.75f, 0.85f, 1f), 6f * k, 5f, 0.45f);
                    Particles(at, Color.white, new Color(0.6f, 0.8f, 1f), 30 * n, 10f * k, 0.08f, 0.3f, 0.5f, true);
                    // Потрескивание на месте удара.
                    {
                        // The crackle object destroys itself from FxCrackle.Start.
                        GameObject g = new GameObject("GaldrCrackle") { transform = { position = at } };
                        FxCrackle c = g.AddComponent<FxCrackle>();
                        // Set right after AddComponent, before Start reads Radius for the light
                        // range.
                        c.Radius = 0.9f * k; c.Duration = 0.55f;
                    }
                    break;
                case Element.Ice:
                    Flash(at, new Color(0.6f, 0.85f, 1f), 5f * k, 2.5f, 0.3f);
                    Particles(at, Color.white, new Color(0.55f, 0.85f, 1f), 28 * n, 5f * k, 0.2f, 0.9f, 1.6f, false);
                    Particles(at, new Color(0.85f, 0.95f, 1f, 0.6f), new Color(0.6f, 0.8f, 1f, 0.4f), 15 * n, 1.2f * k, 0.9f * k, 1f, -0.05f, false);
                    DarkFx.IceExtra(at, k);
                    break;
                case Element.Dark:
                    DarkFx.Burst(at, k);
                    break;
                case Element.Life:
                    Flash(at, new Color(0.5f, 1f, 0.5f), 5f * k, 2f, 0.5f);
                    Particles(at, new Color(0.7f, 1f, 0.6f), new Color(0.3f, 0.9f, 0.35f), 30 * n, 2f * k, 0.18f, 1.1f, -0.5f, false);
                    DarkFx.LifeExtra(at, k);
                    break;
                // Any other element shows nothing.
                default:
                    break;
            }
        }
    }

    // Свет в точке вспышки плавно гаснет за Duration.
    public class FxLightFade : MonoBehaviour
    {
        public float Duration = 0.3f;
        private float _t, _start;
        private Light _l;

        private void Start()
        {
            _l = GetComponent<Light>();
            // The starting intensity is captured once, so Flash must set intensity before this
            // Start runs.
            if (_l != null) _start = _l.intensity;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // A linear fade to zero over Duration. Max(0.01) guards against Duration being zero.
            if (_l != null) _l.intensity = _start * Mathf.Clamp01(1f - _t / Mathf.Max(0.01f, Duration));
        }
    }

    // Потрескивание в точке удара: короткие голубые зигзаги с мерцающим светом.
    public class FxCrackle : MonoBehaviour
    {
        public float Radius = 0.9f;
        public float Duration = 0.5f;
        private float _t;
        private float _next;
        private Light _l;
        private static readonly Color Core = new Color(0.85f, 0.92f, 1f, 1f);

        private void Start()
        {
            _l = gameObject.AddComponent<Light>();
            // The range is fixed in Start, so later changes to Radius do not change it.
            _l.color = new Color(0.7f, 0.85f, 1f); _l.range = Radius * 5f;
            _l.shadows = LightShadows.None;
            Destroy(gameObject, Duration + 0.15f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Flickers every frame: about 65% of frames are bright (2 to 5), the rest dim at 0.3.
            // This keeps going until the object is destroyed.
            if (_l != null) _l.intensity = UnityEngine.Random.value > 0.35f ? UnityEngine.Random.Range(2f, 5f) : 0.3f;
            // Bolts spawn at most every 0.045 s and stop after Duration. _next starts at 0, so the
            // first frame spawns.
            if (_t > Duration || Time.time < _next) return;
            _next = Time.time + 0.045f;
            Vector3 c = transform.position;
            // The integer upper bound is exclusive, so each pulse draws 2 to 4 bolts.
            int n = UnityEngine.Random.Range(2, 5);
            for (int i = 0; i < n; i++)
            {
                // Each bolt starts close to the centre, within 0.3 of Radius.
                Vector3 a = c + UnityEngine.Random.insideUnitSphere * Radius * 0.3f;
                // Each bolt ends on a shell between 0.5 and 1 times Radius.
                Vector3 b = c + UnityEngine.Random.onUnitSphere * Radius * UnityEngine.Random.Range(0.5f, 1f);
                Visuals.ShortBolt(Core, a, b, 0.035f, 0.06f);
            }
        }
    }
}
