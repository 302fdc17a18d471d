/*
 * Emits a mist puff every Every seconds at a random spot within Radius, snapped to the ground,
 * until Duration runs out.
 */
using UnityEngine;

namespace Galdr
{
    public class FxMistField : MonoBehaviour
    {
        public float Radius = 6f;
        public float Duration = 8f;
        public float Every = 0.9f;
        float _t;
        float _next;

        void Update()
        {
            _t += Time.deltaTime;
            if (_t > Duration) { Destroy(gameObject); return; }
            if (_t < _next) return;
            _next = _t + Every;
            var c = Random.insideUnitCircle * Radius;
            var p = transform.position + new Vector3(c.x, 0f, c.y);
            p.y = LightningFx.GroundY(p, transform.position.y);
            // A puff lasts at most 2.5 seconds and about half a second past the field: with
            // Duration 8 and _t 7, it lives 1.5 seconds.
            Visuals.Mist(p, Mathf.Min(2.5f, Duration - _t + 0.5f),
                Random.Range(0.9f, 1.4f), null);
        }
    }
}
