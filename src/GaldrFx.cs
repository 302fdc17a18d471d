/*
 * Small self-driving effect behaviours for spells. Each one picks up its own LineRenderer,
 * Renderer or Light in Start and animates it every frame from elapsed time; they share no state
 * with each other. FxFollow and FxBeam destroy their object once a referenced transform is gone,
 * and FxBeam also does so once Until passes. FxDelayedBurst waits for the time set by Init, spawns
 * its impact effects once and then destroys itself, so Init has to be called before its first
 * Update.
 */
using UnityEngine;

namespace Galdr
{
    /// <summary>A jittering bolt between two points.</summary>
    public class FxBoltFlicker : MonoBehaviour
    {
        public Vector3 From, To;

        private LineRenderer _lr;
        /// <summary>
        /// _t counts seconds since start, _next is the Time.time of the next re-jitter, and _w is
        /// the starting width read in Start, which is the base of the fade.
        /// </summary>
        private float _t, _next, _w;

        private void Start()
        {
            _lr = GetComponent<LineRenderer>();
            if (_lr != null) _w = _lr.startWidth;
        }

        private void Update()
        {
            if (_lr == null) return;

            _t += Time.deltaTime;
            // The width fades over 0.35 s. At _t = 0.175, fade is 0.5 and the width is _w * 0.7.
            // From 0.35 s on, the width holds at 40% of _w; nothing here destroys the bolt.
            float fade = Mathf.Clamp01(1f - _t / 0.35f);
            _lr.startWidth = _w * (0.4f + 0.6f * fade);
            _lr.endWidth = _lr.startWidth * 0.6f;

            // The width changes every frame, but the points are reshuffled at most every 0.04 s,
            // about 25 times a second.
            if (Time.time < _next) return;
            _next = Time.time + 0.04f;

            int n = _lr.positionCount;
            Vector3 along = To - From;
            // side is horizontal and perpendicular to the bolt. For a near-vertical bolt the cross
            // product with up nearly vanishes, so world right is used instead.
            Vector3 side = Vector3.Cross(along.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;

            for (int i = 0; i < n; i++)
            {
                // Points are spread evenly from From to To; with 5 points, f is 0, 0.25, 0.5, 0.75
                // and 1. A single point sits at From.
                float f = n > 1 ? (float)i / (n - 1) : 0f;
                Vector3 p = From + along * f;
                // The two ends stay pinned, and only interior points move, by up to 0.35 sideways
                // and 0.35 vertically.
                if (i > 0 && i < n - 1)
                    p += side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.35f, 0.35f);
                _lr.SetPosition(i, p);
            }
        }
    }

    /// <summary>
    /// Grows or shrinks the object from scale From to To over Duration seconds, while fading the
    /// material alpha and any light down to zero.
    /// </summary>
    public class FxScaleFade : MonoBehaviour
    {
        public float From, To, Duration;

        private float _t;
        private Renderer _r;
        private Light _l;
        private float _lightStart;

        private void Start()
        {
            _r = GetComponent<Renderer>();
            _l = GetComponent<Light>();
            if (_l != null) _lightStart = _l.intensity;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Duration is floored at 0.01 s so that zero can't divide by zero. f clamps at 1, so
            // after Duration the scale holds at To.
            float f = Mathf.Clamp01(_t / Mathf.Max(0.01f, Duration));
            transform.localScale = Vector3.one * Mathf.Lerp(From, To, f);

            if (_r != null && _r.sharedMaterial != null)
            {
                var c = _r.sharedMaterial.color;
                // Alpha runs from 0.55 down to 0; at f = 0.5 it is 0.275.
                c.a = (1f - f) * 0.55f;
                _r.sharedMaterial.color = c;
            }
            // The light dims linearly from the intensity it had at Start and reaches zero at the
            // end of Duration.
            if (_l != null) _l.intensity = _lightStart * (1f - f);
        }
    }

    /// <summary>
    /// Makes a light throb between 50% and 100% of its starting intensity, with a period of 2π/6,
    /// about 1.05 s. The random seed offsets the phase so that several lights don't pulse in step.
    /// </summary>
    public class FxPulse : MonoBehaviour
    {
        private Light _l;
        private float _base;
        private float _seed;

        private void Start()
        {
            _l = GetComponent<Light>();
            if (_l != null) _base = _l.intensity;
            _seed = Random.value * 10f;
        }

        private void Update()
        {
            if (_l != null)
                _l.intensity = _base * (0.75f + 0.25f * Mathf.Sin(Time.time * 6f + _seed));
        }
    }

    public class FxFollow : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;

        private void LateUpdate()
        {
            // Runs in LateUpdate so that it reads the target's position after that frame's
            // movement. The effect removes itself once the target is destroyed.
            if (Target == null) { Destroy(gameObject); return; }
            transform.position = Target.position + Offset;
        }
    }

    public class FxBeam : MonoBehaviour
    {
        public Transform From, To;
        public float Until;

        private LineRenderer _lr;

        private void Start() { _lr = GetComponent<LineRenderer>(); }

        private void LateUpdate()
        {
            // The beam ends when either end is destroyed or Time.time passes Until.
            if (From == null || To == null || Time.time > Until)
            {
                Destroy(gameObject);
                return;
            }
            // The line needs at least two positions. The start is raised 1.3 units above From's
            // origin and the end 1 unit above To's.
            _lr.SetPosition(0, From.position + Vector3.up * 1.3f);
            _lr.SetPosition(1, To.position + Vector3.up * 1f);
        }
    }

    /// <summary>Holds a wide effect back until the visible wave has reached that ring.</summary>
    public class FxDelayedBurst : MonoBehaviour
    {
        private Vector3 _at;
        private float _radius;
        private float _at_time;
        private SpellDef _def;

        public void Init(Vector3 at, float radius, float delay, SpellDef def)
        {
            _at = at;
            _radius = radius;
            // The delay counts from the moment Init is called.
            _at_time = Time.time + delay;
            _def = def;
        }

        private void Update()
        {
            if (Time.time < _at_time) return;
            VanillaFx.HitEffect(_def, _at, 2.5f);
            ElementFx.Impact(_def, _at, 3f);

            if (_def != null && _def.Kind == SpellKind.Meteor)
            {
                GameFx.Spawn("fx_fireskeleton_nova", _at, Quaternion.identity, 1f, null,
                    Mathf.Clamp(_radius / 2.5f, 1.5f, 3f));
                GameFx.Spawn("fx_fireball_staff_explosion", _at, Quaternion.identity, 1f, null, 2.2f);
                // Fire patches on the ground around the epicentre.
                for (int i = 0; i < 5; i++)
                {
                    // Each patch lands within 70% of the radius, on the horizontal plane, before
                    // its height is taken from GroundY.
                    Vector2 r = Random.insideUnitCircle * _radius * 0.7f;
                    Vector3 p = _at + new Vector3(r.x, 0f, r.y);
                    p.y = LightningFx.GroundY(p, _at.y);
                    GameFx.Spawn("vfx_Burning", p, Quaternion.identity, Random.Range(2f, 3.5f), null, 1.1f);
                }
                // The shake sits in a try block so that a failing camera can't stop the sound or
                // the Destroy that follow.
                try { if (GameCamera.instance != null) GameCamera.instance.AddShake(_at, 40f, 2.5f, false); } catch { }
                Sfx.Play(Sfx.MeteorImpact, _at);
            }
            // The object destroys itself in the same frame it fires, so the burst happens only
            // once.
            Destroy(gameObject);
        }
    }
}
