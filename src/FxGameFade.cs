/*
 * Lets a spawned effect run for Life seconds, then stops its particles emitting, detaches it where
 * it stands and destroys it 2.5 seconds later while its lights dim out; materials listed in Owned
 * are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    public class FxGameFade : MonoBehaviour
    {
        public float Life = 2f;
        public List<Material> Owned;
        float _t;
        bool _stopped;
        Light[] _lights;
        float[] _base;

        /// <summary>
        /// Owned holds materials this object destroys, such as the copies GameFx.Tint returns;
        /// nulling it makes a second call do nothing.
        /// </summary>
        void OnDestroy()
        {
            if (Owned == null) return;
            foreach (var m in Owned)
                if (m != null) Destroy(m);
            Owned = null;
        }

        void Start()
        {
            _lights = GetComponentsInChildren<Light>(true);
            _base = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++) _base[i] = _lights[i].intensity;
        }

        void Update()
        {
            _t += Time.deltaTime;
            if (!_stopped && _t >= Life)
            {
                _stopped = true;
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                transform.SetParent(null, true);
                Destroy(gameObject, 2.5f);
            }
            if (_stopped && _lights != null)
            {
                // Lights dim linearly over 1.2 seconds past Life: with Life 2 and _t 2.6, k is 1 -
                // 0.6 / 1.2 = 0.5, so each light runs at half its Start intensity.
                float k = Mathf.Clamp01(1f - (_t - Life) / 1.2f);
                for (int i = 0; i < _lights.Length; i++)
                    if (_lights[i] != null) _lights[i].intensity = _base[i] * k;
            }
        }
    }
}
