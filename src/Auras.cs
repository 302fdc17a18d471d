/*
 * Keeps a list of timed harvest auras, each tied to a caster's player ID, and heals players when
 * damage is dealt near a caster. AddHarvest stamps each aura with an end time on Unity's clock.
 * OnDamageDealt is called for each landed hit: it prunes expired auras, then, for every aura whose
 * caster is among the current players, checks the attacker's distance to that caster and heals
 * living players nearby. Summons spawns tamed creatures that record their summoner and an expiry
 * in their network data, and a throttled sweep destroys them once that time passes. The aura list
 * is static and shared, and expired entries are dropped only when a hit is reported.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Auras that last past the cast. A harvest aura heals the caster's
    /// side within its radius by a share of the damage dealt there.
    /// </summary>
    public static class Auras
    {
        /// <summary>
        /// One active aura. Until is an absolute Time.time value, and Pct multiplies the damage
        /// dealt, so 0.2 applied to a 50-point hit heals 10.
        /// </summary>
        private class Harvest
        {
            public long CasterId;
            public float Radius;
            public float Until;
            public float Pct;
        }

        private static readonly List<Harvest> Active = new List<Harvest>();

        public static void AddHarvest(long casterId, float radius, float duration, float pct)
        {
            // Duration is relative, and adding it to Time.time gives the moment the aura lapses.
            // Several harvests from one caster each heal separately, so a player in range of two
            // is healed twice.
            Active.Add(new Harvest { CasterId = casterId, Radius = radius, Until = Time.time + duration, Pct = pct });
        }

        /// <summary>
        /// Called when a hit lands. If a player or tamed attacker is within
        /// a live harvest's radius of its caster, every living player in
        /// that radius is healed by a share of the damage.
        /// </summary>
        public static void OnDamageDealt(Character attacker, float dealt)
        {
            // Returns before pruning when no aura is live. The null and attacker checks come after
            // pruning, so any reported hit still clears stale auras.
            if (Active.Count == 0) return;
            Active.RemoveAll(h => h.Until < Time.time);
            if (Active.Count == 0 || attacker == null) return;
            // Only players and tamed creatures feed the aura, so wild creatures hitting each other
            // never trigger healing.
            if (!attacker.IsPlayer() && !attacker.IsTamed()) return;
            foreach (Harvest h in Active)
            {
                Player caster = null;
                foreach (Player p in Player.GetAllPlayers())
                    if (p.GetPlayerID() == h.CasterId) { caster = p; break; }
                // A caster missing from the player list contributes nothing, but the aura stays in
                // the list until it expires.
                if (caster == null) continue;
                Vector3 at = caster.transform.position;
                // The centre is the caster's current position, so the aura follows them. An
                // attacker exactly at Radius still counts.
                if (Vector3.Distance(attacker.transform.position, at) > h.Radius) continue;
                // Example: a 40-point hit with Pct 0.25 heals 10 to each living player within
                // Radius of the caster, the caster included.
                float heal = dealt * h.Pct;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p.IsDead()) continue;
                    if (Vector3.Distance(p.transform.position, at) <= h.Radius)
                        p.Heal(heal, true);
                }
            }
        }
    }

    /// <summary>
    /// Summoned creatures. Each is tamed, remembers who summoned it and
    /// when it expires, and is removed by the sweep once its time is up.
    /// </summary>
    public static class Summons
    {
        public const string SummonerKey = "galdr_summoner";
        public const string ExpireKey = "galdr_expire";
        private static float _nextSweep;

        public static Character Spawn(Player caster, string[] prefabNames, Vector3 pos, float health, float lifetime)
        {
            if (ZNetScene.instance == null) return null;
            GameObject prefab = null;
            foreach (string n in prefabNames) { prefab = ZNetScene.instance.GetPrefab(n); if (prefab != null) break; }
            if (prefab == null) { Plugin.Log.LogWarning("Не найден префаб призыва: " + string.Join(", ", prefabNames)); return null; }
            Quaternion rot = Quaternion.LookRotation(Combat.FlatForward(caster));
            GameObject go = Object.Instantiate(prefab, pos, rot);
            Character ch = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().Set(SummonerKey, caster.GetPlayerID());
            // Whatever a turned character would normally drop, this one does
            // not add to the world.
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) Object.Destroy(drop);
            if (ch != null)
            {
                ch.SetTamed(true);
                if (health > 0f) { ch.SetMaxHealth(health); ch.SetHealth(health); }
            }
            if (view != null && view.IsValid() && ZNet.instance != null)
                view.GetZDO().Set(ExpireKey, ZNet.instance.GetTime().Ticks + (long)(lifetime * 1e7f));
            return ch;
        }

        public static void Sweep()
        {
            if (Time.time < _nextSweep || ZNet.instance == null || ZNetScene.instance == null) return;
            // The sweep runs at most once per second of Time.time.
            _nextSweep = Time.time + 1f;
            long now = ZNet.instance.GetTime().Ticks;
            List<GameObject> gone = new List<GameObject>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                ZNetView v = c.GetComponent<ZNetView>();
                // Only the owner of each object checks and destroys it, so one peer handles each
                // summon.
                if (v == null || !v.IsValid() || !v.IsOwner()) continue;
                long until = v.GetZDO().GetLong(ExpireKey, 0L);
                // A zero expiry means the key was never set, so characters without it are never
                // swept.
                if (until != 0 && now > until) gone.Add(c.gameObject);
            }
            foreach (GameObject go in gone)
            {
                Visuals.Play(FxType.Burst, SpellDefs.Get(Element.Dark, 4), go.transform.position + Vector3.up, Vector3.zero,
                    1.5f, 0.6f, 0f, null, 0, null);
                ZNetScene.instance.Destroy(go);
            }
        }
    }
}
