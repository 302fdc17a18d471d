/*
 * Three self-destroying lightning effects built from LineRenderers and point Lights: a bolt
 * between two points, an expanding jagged ground ring, and a storm that flashes a sky light and
 * scatters short ground bolts. Each effect sets itself up in Start, animates in Update from its
 * own elapsed-time counter, and schedules its GameObject for destruction slightly after its
 * lifetime. Line creation, jagged paths, colours and ground height come from LightningFx, and the
 * storm hands each ground arc to Visuals.ShortBolt. Sizes, branch counts and lifetimes are read in
 * Start, so public fields must be set before the first frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>Lightning arc: core and glow LineRenderers plus short forks, with an eased fade.</summary>
    public class FxStrike : MonoBehaviour
    {
        public Vector3 From, To;
        public float Thick = 1f;
        public float Life = 0.4f;
        public int Branches = -1;                 // -1 = auto by length
        private LineRenderer _core, _glow;
        private readonly List<LineRenderer> _branches = new List<LineRenderer>();
        private Light _light;
        /// <summary>
        /// _t is elapsed seconds since spawn, and _next is the earliest Time.time at which the path
        /// may be regenerated.
        /// </summary>
        private float _t, _next;
        /// <summary>
        /// Base widths are cached so SetAlpha can reapply them every frame while the colour fades.
        /// </summary>
        private float _coreW, _glowW;
        private readonly List<Vector3> _pts = new List<Vector3>(), _bp = new List<Vector3>();

        private void Start()
        {
            float len = (To - From).magnitude;
            _coreW = 0.05f * Thick;
            _glowW = 0.32f * Thick;

            _glow = LightningFx.NewLine("Glow", LightningFx.Glow, _glowW, transform);
            _core = LightningFx.NewLine("Core", LightningFx.Core, _coreW, transform);

            // An automatic count is one branch per 4 units of length, clamped to 1..4, so a 9-unit
            // bolt gets round(2.25) = 2 and a 30-unit bolt gets 4.
            int nBranch = Branches >= 0 ? Branches : Mathf.Clamp(Mathf.RoundToInt(len / 4f), 1, 4);
            for (int i = 0; i < nBranch; i++)
                _branches.Add(LightningFx.NewLine("Branch", new Color(0.7f, 0.82f, 1f, 0.8f), _coreW * 0.8f, transform));

            _light = gameObject.AddComponent<Light>();
            _light.color = new Color(0.7f, 0.82f, 1f);
            _light.range = 7f + 4f * Thick;
            _light.shadows = LightShadows.None;

            Rebuild();
            // The extra 0.05 s lets the last fully faded frame render before removal.
            Destroy(gameObject, Life + 0.05f);
        }

        /// <summary>New jagged path each refresh — the flicker is the point.</summary>
        private void Rebuild()
        {
            LightningFx.Jagged(_pts, From, To, 0.18f);
            Apply(_core, _pts);
            Apply(_glow, _pts);
            foreach (var b in _branches)
            {
                // A fork needs an interior anchor, and Random.Range with ints excludes its
                // maximum, so the anchor falls in 1..Count-2.
                if (_pts.Count < 3) { b.positionCount = 0; continue; }
                // fork from a mid point, shorter, and end early in life
                int anchor = Random.Range(1, _pts.Count - 1);
                var start = _pts[anchor];
                // The fork leans along the bolt's direction, with a random sphere offset of weight
                // 0.9 added before renormalising.
                var dir = ((To - From).normalized + Random.onUnitSphere * 0.9f).normalized;
                // The fork is 12–30% of the bolt's length, so a 10-unit bolt forks 1.2–3 units.
                var end = start + dir * ((To - From).magnitude * Random.Range(0.12f, 0.3f));
                LightningFx.Jagged(_bp, start, end, 0.25f);
                Apply(b, _bp);
            }
        }

        private static void Apply(LineRenderer lr, List<Vector3> pts)
        {
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // u is normalised progress from 0 to 1, and the 0.05 floor keeps a zero or negative
            // Life from dividing by zero.
            float u = Mathf.Clamp01(_t / Mathf.Max(0.05f, Life));
            // The path reshapes at most every 0.055 s during the first 65% of life and then holds
            // still while fading.
            if (u < 0.65f && Time.time >= _next)
            {
                _next = Time.time + 0.055f;
                Rebuild();
            }

            // At the halfway point u = 0.5, so fade = 0.75, and it drops faster toward the end.
            float fade = 1f - u * u;                       // ease-out
            // While the path is still changing, about a quarter of frames dim to 35% brightness.
            float flicker = u < 0.65f ? (Random.value > 0.25f ? 1f : 0.35f) : 1f;
            SetAlpha(_core, LightningFx.Core, fade * flicker, _coreW);
            SetAlpha(_glow, LightningFx.Glow, fade * flicker, _glowW * (0.8f + 0.4f * Random.value));
            foreach (var b in _branches)
                SetAlpha(b, new Color(0.7f, 0.82f, 1f, 0.8f), fade * flicker * (u < 0.5f ? 1f : 0f), _coreW * 0.8f);
            if (_light != null) _light.intensity = (2.5f + 2.5f * Thick) * fade * flicker;
        }

        private static void SetAlpha(LineRenderer lr, Color c, float a, float w)
        {
            if (lr == null) return;
            var c2 = new Color(c.r, c.g, c.b, c.a * a);
            lr.startColor = c2;
            lr.endColor = c2;
            lr.startWidth = w;
            // The end is 70% of the start width, so each line tapers.
            lr.endWidth = w * 0.7f;
        }
    }

    /// <summary>Expanding jagged ring around a point.</summary>
    public class FxNova : MonoBehaviour
    {
        public float Radius = 5f;
        /// <summary>
        /// Total ring lifetime in seconds, which also sets destruction time.
        /// </summary>
        private const float Time_ = 0.4f;
        private const int N = 56;
        private LineRenderer _core, _glow;
        private Light _light;
        private float _t;

        private void Start()
        {
            _glow = LightningFx.NewLine("Glow", LightningFx.Glow, 0.45f, transform);
            _core = LightningFx.NewLine("Core", LightningFx.Core, 0.07f, transform);
            _glow.loop = _core.loop = true;
            _glow.positionCount = _core.positionCount = N;
            _light = gameObject.AddComponent<Light>();
            _light.color = new Color(0.7f, 0.82f, 1f);
            _light.range = Radius * 2.5f;
            _light.shadows = LightShadows.None;
            Destroy(gameObject, Time_ + 0.05f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / Time_);
            // Eased growth from 0.6 to Radius: at u = 0.5 the ease is 0.75, so a radius of 5 gives
            // 0.6 + 0.75 × 4.4 = 3.9.
            float r = Mathf.Lerp(0.6f, Radius, 1f - (1f - u) * (1f - u));
            var o = transform.position;
            // Jitter grows with radius, and each point shifts by up to half of it radially.
            float jag = 0.25f + 0.1f * r;
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N;
                var p = o + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r + Random.Range(-jag, jag) * 0.5f);
                // Points sit 0.6 below the origin with vertical jitter from -0.15 to +0.25.
                p.y = o.y - 0.6f + Random.Range(-0.15f, 0.25f);
                _core.SetPosition(i, p);
                _glow.SetPosition(i, p);
            }
            // The ring fades linearly, unlike the bolt's ease-out.
            float fade = 1f - u;
            _core.startColor = _core.endColor = new Color(LightningFx.Core.r, LightningFx.Core.g, LightningFx.Core.b, fade);
            _glow.startColor = _glow.endColor = new Color(LightningFx.Glow.r, LightningFx.Glow.g, LightningFx.Glow.b, LightningFx.Glow.a * fade);
            if (_light != null) _light.intensity = 6f * fade * (Random.value > 0.2f ? 1f : 0.4f);
        }
    }

    /// <summary>Sky flashes + ground arcs over a radius, following a transform.</summary>
    public class FxStorm : MonoBehaviour
    {
        public Transform Follow;
        public float Radius = 15f;
        public float Duration = 4f;
        /// <summary>
        /// _t is elapsed time, _next gates the next pair of ground bolts, and _nextFlash gates the
        /// next sky flash.
        /// </summary>
        private float _t, _next, _nextFlash;
        private Light _sky;

        private void Start()
        {
            var sky = new GameObject("Sky");
            sky.transform.SetParent(transform, false);
            sky.transform.localPosition = Vector3.up * 14f;
            _sky = sky.AddComponent<Light>();
            _sky.color = new Color(0.6f, 0.72f, 1f);
            _sky.range = Radius * 2.5f;
            _sky.intensity = 0f;
            _sky.shadows = LightShadows.None;
            Destroy(gameObject, Duration + 0.2f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (Follow != null) transform.position = Follow.position;

            if (_sky != null)
            {
                if (Time.time >= _nextFlash)
                {
                    _nextFlash = Time.time + Random.Range(0.35f, 0.9f);
                    _sky.intensity = Random.Range(2.5f, 5f);
                }
                // The flash decays at 12 units per second toward a 0.4 floor, so a flash of 5
                // settles in about 0.38 s.
                _sky.intensity = Mathf.MoveTowards(_sky.intensity, 0.4f, Time.deltaTime * 12f);
            }

            // Ground bolts stop after Duration, but the sky light keeps flashing until the object
            // is destroyed 0.2 s later.
            if (_t > Duration || Time.time < _next) return;
            // Two bolts spawn every 0.09 s within 80% of the radius.
            _next = Time.time + 0.09f;
            var c = transform.position;
            for (int i = 0; i < 2; i++)
            {
                var off = Random.insideUnitCircle * Radius * 0.8f;
                var a = c + new Vector3(off.x, 0f, off.y);
                var b = a + new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
                // Both ends are lifted 0.1 above the height that LightningFx.GroundY returns, with
                // the storm centre's height passed as the second argument.
                a.y = LightningFx.GroundY(a, c.y) + 0.1f;
                b.y = LightningFx.GroundY(b, c.y) + 0.1f;
                Visuals.ShortBolt(new Color(0.75f, 0.85f, 1f, 0.9f), a, b, 0.04f, 0.08f);
            }
        }
    }
}
