using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

/// <summary>Moves a projectile, sphere-casts forgiving hits on enemies, detonates on a hit.</summary>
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
    private int _pierce;          // remaining extra targets this projectile can pass through
    private float _mult = 1f;     // damage dampens slightly with each pierced target
    private readonly List<Character> _pierced = new List<Character>();
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    public void Init(CastContext c, int id, Vector3 origin, Vector3 dir, float speed, float range, DmgType type,
                     float slowFactor, int pierce = 0)
    {
        _c = c; _id = id; _pos = origin; _dir = dir; _speed = speed; _range = range; _type = type; _slow = slowFactor;
        _pierce = pierce;
    }

    private void Update()
    {
        if (_done) return;
        // Without a caster there is nothing to credit damage to, so the bolt ends where it is and
        // deals no direct hit.
        if (_c == null || _c.P == null) { Finish(_pos, null); return; }
        float step = _speed * Time.deltaTime;
        // Casts only this frame's travel distance. ~4 masks out layer 2 only. Hits is shared and
        // holds 32 results; any beyond that are dropped.
        int n = Physics.SphereCastNonAlloc(_pos, 0.25f, _dir, Hits, step, ~4, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue; RaycastHit bh = default; bool got = false;
        for (int i = 0; i < n; i++)
        {
            var h = Hits[i];
            if (h.collider == null) continue;
            var ch = h.collider.GetComponentInParent<Character>();
            // Colliders with no Character, such as walls, still count and stop the bolt.
            if (ch == _c.P || (ch != null && _pierced.Contains(ch))) continue;   // never re-hit someone we pierced
            if (h.distance < best) { best = h.distance; bh = h; got = true; }
        }
        if (got)
        {
            // A sweep that starts already overlapping reports a zero point, so the current
            // position is used instead.
            Vector3 point = bh.point == Vector3.zero ? _pos : bh.point;
            Character ch = bh.collider.GetComponentInParent<Character>();
            if (_pierce > 0 && ch != null && _c.P != null && Combat.IsEnemy(ch, _c.P))
            {
                // Punch through the body and keep flying.
                _pierce--; _pierced.Add(ch); HitChar(ch);
                // Damage falls after each pierce. At Power 100, hits deal 100, then 80, then 64.
                _mult *= 0.8f;
                Net.Fx(FxType.Impact, _c.Id, point, Vector3.zero, 0.35f, 0f, 0f, null, 0, null);   // a soft visual tick per pierce (in place)
                // Position is not advanced. The next frame recasts from here, and pierced bodies
                // are filtered out.
                return;
            }
            Finish(point, ch);
        }
        else
        {
            _pos += _dir * step; _travelled += step;
            if (_travelled >= _range) Finish(_pos, null);
        }
    }

    // One projectile body hit: main damage + slow + a smaller burn over time for fire spells.
    // Every target pierced gets the same full treatment.
    private void HitChar(Character hitChar)
    {
        Combat.Damage(_c, hitChar, _c.Power * _mult, _type, _dir, 0f, 0f);
        if (_slow < 0.999f) Net.Effect(hitChar, EffectType.Slow, 2f, _slow);
        if (_type == DmgType.Fire && MagicController.Instance != null)
            MagicController.Instance.StartCoroutine(Combat.Burn(_c, hitChar, _c.Power * 0.35f * _mult, 2f));
    }

    private void Finish(Vector3 point, Character hitChar)
    {
        // Set first so no later Update runs again before Destroy takes effect.
        _done = true;
        if (_c != null && _c.P != null && hitChar != null && Combat.IsEnemy(hitChar, _c.P)) HitChar(hitChar);
        if (_type == DmgType.Fire && _c != null && _c.P != null)
        {
            // A small explosion at the impact point: splash damage + burn on everything else around it,
            // scaling with mastery.
            float r = 3f + Mathf.Clamp01(Progression.Ranks(_c.D) / 30f);
            foreach (var h in Combat.InRadius(point, r, SpellCaster.Enemy(_c)))
            {
                // The direct target gets no splash on top of its hit.
                if (h == hitChar) continue;
                Combat.Damage(_c, h, _c.Power * 0.75f, DmgType.Fire, (h.transform.position - point).normalized, 0f, 0f);
                if (MagicController.Instance != null)
                    MagicController.Instance.StartCoroutine(Combat.Burn(_c, h, _c.Power * 0.2f, 2f));
            }
        }
        float iSize = 0.4f + 0.35f * Mathf.Clamp01((_c != null ? Progression.Ranks(_c.D) : 0) / 30f);
        Net.Fx(FxType.Impact, _c != null ? _c.Id : "", point, Vector3.zero, iSize, 0f, 0f, null, _id, null);
        Destroy(gameObject);
    }
}
