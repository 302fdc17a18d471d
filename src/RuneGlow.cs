/*
 * Each Tick walks all players and reads the rune flag from their ZDO, where 0 means no rune and
 * 1–5 mean element index plus one. It then creates, recolours or destroys that player's local
 * point light, which is kept in Lights. Dead players and invalid net views read as 0, so their
 * glow goes away. Afterwards it purges entries whose player or light has been destroyed by Unity,
 * since destroyed objects compare equal to null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// The glow on a weapon carrying a rune - a point light in the element's colour, on the weapon hand.
    /// Every client computes it from the wielder's rune flag onto a light of its own, so no shared object to sync.
    /// </summary>
    public static class RuneGlow
    {
        private static readonly Dictionary<Player, Light> Lights = new Dictionary<Player, Light>();
        private static readonly List<Player> Dead = new List<Player>();

        public static void Tick()
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                // The flag stays 0 when the view is invalid, the player is dead or the read
                // throws, and that removes the glow.
                int flag = 0;
                try
                {
                    var nv = p.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && !p.IsDead())
                        flag = nv.GetZDO().GetInt(WeaponRunes.ZdoKey, 0);
                }
                catch { }

                Light glow;
                Lights.TryGetValue(p, out glow);
                // Only values 1–5 light the glow; flag 3 maps to (Element)2. Any other value
                // removes an existing light.
                if (flag >= 1 && flag <= 5)
                {
                    if (glow == null)
                    {
                        var lo = new GameObject("GaldrRuneGlow");
                        Transform hold = null;
                        try { var vis = p.GetComponent<VisEquipment>(); if (vis != null) hold = vis.m_rightHand; }
                        catch { }
                        // The light goes on the right hand when VisEquipment provides one, and
                        // otherwise on the player root, 1.2 units up.
                        lo.transform.SetParent(hold != null ? hold : p.transform, false);
                        lo.transform.localPosition = hold != null ? Vector3.zero : Vector3.up * 1.2f;
                        glow = lo.AddComponent<Light>();
                        glow.type = LightType.Point;
                        glow.range = 3f;
                        glow.shadows = LightShadows.None;
                        lo.AddComponent<RuneGlowPulse>();
                        Lights[p] = glow;
                    }
                    // The colour is set on every tick, so a switch of element recolours the
                    // existing light without recreating it.
                    glow.color = SpellDefs.ElementColor((Element)(flag - 1));
                }
                else if (glow != null)
                {
                    Object.Destroy(glow.gameObject);
                    Lights.Remove(p);
                }
            }
            // Dead entries are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            Dead.Clear();
            foreach (var kv in Lights)
                if (kv.Key == null || kv.Value == null) Dead.Add(kv.Key);
            foreach (var p in Dead) Lights.Remove(p);
        }
    }

    /// <summary>Flicker on a point light.</summary>
    public class RuneGlowPulse : MonoBehaviour
    {
        private Light _l;
        private float _seed;
        private void Awake() { _l = GetComponent<Light>(); _seed = Random.value * 10f; }
        /// <summary>
        /// Intensity swings from 0.65 to 1.15 around 0.9, with a period of 2π/5, about 1.26 s. Each
        /// light's seed gives it its own phase.
        /// </summary>
        private void Update() { if (_l != null) _l.intensity = 0.9f + 0.25f * Mathf.Sin((Time.time + _seed) * 5f); }
    }
}
