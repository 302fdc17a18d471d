/*
 * Moves a projectile by speed times frame time each Update, sphere-casting that step ahead and
 * finishing on the nearest hit other than the caster, or where its range runs out. Init must run
 * first. Without a context or caster, Update finishes at once. Finish damages an enemy it hit and
 * may slow or burn it. For fire it also splashes nearby enemies, then spawns the impact effect and
 * destroys the object.
 */
using UnityEngine;

namespace Galdr
{
    // A flying projectile: moves in steps, sphere-casts ahead and hits the nearest character.
    public class ProjectileLogic : MonoBehaviour
    {
        private CastContext _c;
        private int _id;
        private Vector3 _pos;
        private Vector3 _dir;
        private float _speed;
        private float _range;
        private float _travelled;
        private float _slow;
        private DmgType _type;
        private bool _done;

        /// <summary>
        /// dir should be unit length, because the move adds dir times step while _travelled adds
        /// only step.
        /// </summary>
        public void Init(CastContext c, int id, Vector3 origin, Vector3 dir, float speed, float range, DmgType type, float slowFactor)
        {
            _c = c;
            _id = id;
            _pos = origin;
            _dir = dir;
            _speed = speed;
            _range = range;
            _type = type;
            _slow = slowFactor;
        }

        private void Update()
        {
            if (_done) return;
            if (_c == null || _c.P == null) { Finish(_pos, null); return; }

            float step = _speed * Time.deltaTime;
            // Sweeps a 0.25 radius sphere over exactly this frame's step. The mask -5 clears bit
            // 2, so every layer but layer 2 is tested, and triggers are skipped.
            RaycastHit[] hits = Physics.SphereCastAll(_pos, 0.25f, _dir, step, -5, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            RaycastHit bestHit = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<Character>() == _c.P) continue; // ignore ourselves
                // Keeps the closest hit by distance; on a tie the earlier one stays.
                if (h.distance < best) { best = h.distance; bestHit = h; found = true; }
            }
            if (found)
            {
                // A cast that starts inside a collider reports a zero point, so the current
                // position stands in.
                Vector3 pt = bestHit.point == Vector3.zero ? _pos : bestHit.point;
                Finish(pt, bestHit.collider.GetComponentInParent<Character>());
                return;
            }
            _pos += _dir * step;
            _travelled += step;
            // Range is checked after moving: with range 10 and steps of 0.4 it ends on the 25th
            // frame.
            if (_travelled >= _range) Finish(_pos, null);
        }

        private void Finish(Vector3 point, Character hitChar)
        {
            _done = true;
            if (_c != null && _c.P != null && hitChar != null && Combat.IsEnemy(hitChar, _c.P))
            {
                Combat.Damage(_c, hitChar, _c.Power, _type, _dir);
                if (_slow < 0.999f) Net.Effect(hitChar, EffectType.Slow, 2f, _slow);
                if (_type == DmgType.Fire && MagicController.Instance != null)
                    MagicController.Instance.StartCoroutine(Combat.Burn(_c, hitChar, _c.Power * 0.35f, 2f));
            }
            // fire splash on impact (radius grows with relative magic rank)
            if (_type == DmgType.Fire && _c != null && _c.P != null)
            {
                // The radius runs from 2 to 3, so 15 ranks give 2 + 0.5 = 2.5.
                float r = 2f + Mathf.Clamp01(Progression.Ranks(_c.D) / 30f);
                foreach (Character o in Combat.InRadius(point, r, SpellCaster.Enemy(_c)))
                {
                    // The direct target already took full damage, so the splash skips it.
                    if (o == hitChar) continue;
                    Combat.Damage(_c, o, _c.Power * 0.6f, DmgType.Fire, (o.transform.position - point).normalized);
                }
            }
            // impact flash — size grows with magic rank (clamped at 30)
            float rf = _c != null ? Progression.Ranks(_c.D) : 0;
            // 0 ranks give 0.15, and 30 or more give 0.5.
            float impactScale = 0.15f + 0.35f * Mathf.Clamp01(rf / 30f);
            Net.Fx(FxType.Impact, _c != null ? _c.Id : "", point, Vector3.zero, impactScale, 0f, 0f, null, _id, null);
            Destroy(gameObject);
        }
    }
}
