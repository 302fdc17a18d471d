/*
 * Keeps dropping short-lived game effects for Duration seconds, one every Every seconds,
 * optionally riding along with a Follow transform.
 */
using UnityEngine;

namespace Galdr
{
    // Drops the first available game effect at random spots around a point.
    public class FxScatter : MonoBehaviour
    {
        public float Radius = 8f;
        public float Duration = 8f;
        public float Every = 0.35f;
        public float Scale = 1f;
        public string[] Names;
        public Transform Follow;
        float _t;
        float _next;

        void Update()
        {
            _t += Time.deltaTime;
            // The position is refreshed before the expiry check, so spots are always picked around
            // Follow's current place.
            if (Follow != null) transform.position = Follow.position;
            if (_t > Duration) { Destroy(gameObject); return; }
            if (_t < _next) return;
            _next = _t + Every;
            var c = Random.insideUnitCircle * Radius;
            var p = transform.position + new Vector3(c.x, 0f, c.y);
            p.y = LightningFx.GroundY(p, transform.position.y) + 0.1f;
            // _next starts at 0, so the first effect drops on the first frame; each one lives 0.6
            // seconds with a random yaw.
            GameFx.First(Names, p, Quaternion.Euler(0f, Random.value * 360f, 0f),
                0.6f, null, Scale);
        }
    }
}
