using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Right-hand glow while listening is armed. A soft Light follows the hand, and an
    /// eitr-potion particle tinted with the element colour is attached to the hand.
    /// </summary>
    public class ListenGlow : MonoBehaviour
    {
        /// <summary>
        /// One shared instance survives scene loads and is reused by every Show call.
        /// </summary>
        private static ListenGlow _inst;
        private Player _p;
        private Transform _hand;         // right attach transform, cached locally
        private Light _light;
        private GameObject _fx;
        private float _shown, _level;

        public static void Show(Player p)
        {
            if (p == null || !GaldrConfig.HandGlow.Value) return;
            if (_inst == null)
            {
                var go = new GameObject("GaldrListenGlow");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<ListenGlow>();
                _inst._light = go.AddComponent<Light>();
                _inst._light.type = LightType.Point;
                _inst._light.range = 2.6f;
                _inst._light.shadows = LightShadows.None;
            }
            _inst.Begin(p);
        }

        public static void Hide()
        {
            if (_inst != null) _inst.End();
        }

        private void Begin(Player p)
        {
            _p = p;
            // The hand is cleared first so a failed lookup never leaves the previous player's hand
            // in use.
            _hand = null;
            try
            {
                var vis = p.GetComponent<VisEquipment>();
                if (vis != null) _hand = vis.m_rightHand;
            }
            catch { /* hand parenting unavailable; position-follow still works */ }

            var m = MagicController.Instance;
            // A negative native value falls back to a default blue.
            var col = m != null && m.Data != null && m.Data.native >= 0
                ? SpellDefs.UiColor((Element)m.Data.native) : new Color(0.5f, 0.7f, 1f);
            _light.color = col;
            _light.intensity = 0f;
            // The light starts at zero and LateUpdate ramps it up over 0.15 s from this time.
            _shown = Time.time;
            gameObject.SetActive(true);

            // replace any previous particle from scratch
            if (_fx != null) Destroy(_fx);
            // The very long lifetime keeps the particle until End. It follows the hand when one
            // was found.
            _fx = GameFx.Spawn("vfx_Potion_eitr_minor", Pos(), Quaternion.identity, 1000000f, _hand, 0.3f, col);
        }

        private void End()
        {
            if (_fx != null)
            {
                var g = _fx.GetComponent<FxGameFade>();
                // Setting Life to zero lets the fade component retire the particle itself.
                if (g != null) g.Life = 0f;
                else Destroy(_fx);          // no fade component — remove instead of orphaning
                _fx = null;
            }
            _p = null;
        }

        private Vector3 Pos()
        {
            if (_hand != null) return _hand.position;
            if (_p != null) return Combat.Hand(_p);
            return transform.position;
        }

        /// <summary>Move after VisEquipment's own LateUpdate so our write survives this frame.</summary>
        private void LateUpdate()
        {
            if (_p == null)
            {
                // After End the light fades out at 6 per second, then the object deactivates until
                // the next Begin.
                _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, Time.deltaTime * 6f);
                if (_light.intensity <= 0f) gameObject.SetActive(false);
                return;
            }

            transform.position = Pos();

            // Reactivity rides the microphone level above a baseline: base at idle, up with the voice.
            var ve = VoiceEngine.Instance;
            // A mic level of 0.45 or more already saturates at 1.
            float lvl = ve != null ? Mathf.Clamp01(ve.MicLevel * 2.2f) : 0f;
            _level = Mathf.Lerp(_level, lvl, Time.deltaTime * 12f);
            float up = Mathf.Clamp01((Time.time - _shown) / 0.15f);
            var m = MagicController.Instance;
            // The idle glow is dimmer while auto-listening.
            float baseI = m != null && m.AutoListening ? 0.12f : 0.5f;
            // With base 0.5 and full level, the peak is 4.0 ± 0.15.
            _light.intensity = up * (baseI + _level * 3.5f + 0.15f * Mathf.Sin(Time.time * 9f));
        }
    }
}
