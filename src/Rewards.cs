/*
 * Grants knowledge to the local player's magic data and batches the on-screen message. Every gain
 * goes through Add, which raises the stored total at once and marks the data dirty. Tick, called
 * regularly, shows the summed gain once more than 1.5 seconds have passed since the first unshown
 * gain. OnKill, OnHealedAlly and OnRuneStone work out amounts from config values, and all of them
 * do nothing when MagicController has no data.
 */
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Knowledge earned from kills, bosses, healing allies and runestones.
    /// Kills are scaled by biome and star level. Gains close together are
    /// summed and shown as one message shortly after.
    /// </summary>
    public static class Rewards
    {
        private static PlayerMagicData D { get { return MagicController.Instance != null ? MagicController.Instance.Data : null; } }

        /// <summary>
        /// Pending amount and the time of its first part. Only the latest reason is kept for the
        /// message.
        /// </summary>
        private static float _pending;
        private static float _pendingSince;
        private static string _pendingReason;

        private static float _activeUntil;
        /// <summary>
        /// Active stays true for 15 s after MarkActive. Net.OnKill uses it to decide whether a
        /// nearby player earns the assist share.
        /// </summary>
        public static bool Active { get { return Time.time < _activeUntil; } }
        public static void MarkActive() { _activeUntil = Time.time + 15f; }

        public static void Add(float amount, string reason)
        {
            PlayerMagicData d = D;
            if (d == null || amount <= 0) return;
            d.knowledge += amount;
            MagicController.Instance.MarkDirty();
            // The window starts at the first gain after a flush, so later gains join the message
            // without pushing it back.
            if (_pending <= 0f) _pendingSince = Time.time;
            _pending += amount;
            _pendingReason = reason;
        }

        public static void Tick()
        {
            if (_pending > 0f && Time.time - _pendingSince > 1.5f)
            {
                MagicController.Msg("+" + Mathf.RoundToInt(_pending) + Lang.T(" Знаний", " Knowledge") +
                    (string.IsNullOrEmpty(_pendingReason) ? "" : " (" + _pendingReason + ")"));
                _pending = 0f;
                _pendingReason = null;
            }
        }

        public static void OnKill(float share, int biome, int level, int boss)
        {
            PlayerMagicData d = D;
            if (d == null) return;
            Foci.OnKill();
            float amount;
            // Boss indices 0 to 6 index the per-boss config arrays. The first victory over each
            // boss is recorded in d.bosses and pays the first-win amount, and later victories pay
            // the repeat amount, both scaled by share.
            if (boss >= 0 && boss < 7)
            {
                bool first = !d.bosses.Contains(boss);
                float full = first ? GaldrConfig.BossFirst[boss].Value : GaldrConfig.BossRepeat[boss].Value;
                if (first) d.bosses.Add(boss);
                Add(full * share, GaldrConfig.BossTitle(boss) + (first ? Lang.T(", первая победа", ", first victory") : ""));
                return;
            }
            float baseAmt = GaldrConfig.KillReward(biome);
            // Level 2 uses the one-star multiplier and level 3 or more the two-star one. Example:
            // base 10, a two-star multiplier of 2 and a share of 0.5 give 10.
            float starMult = level >= 3 ? GaldrConfig.Star2Mult.Value : (level == 2 ? GaldrConfig.Star1Mult.Value : 1f);
            amount = baseAmt * starMult * share;
            Add(amount, Lang.T("убийство", "kill"));
        }

        public static void OnHealedAlly(float hp)
        {
            PlayerMagicData d = D;
            if (d == null || hp <= 0 || GaldrConfig.HealPerKnowledge.Value <= 0) return;
            d.healProgress += hp;
            // Healing accumulates across calls, and each full need turns into one knowledge.
            // Example: with need 100 and progress 250, the player gains 2 and 50 carries over.
            float need = Mathf.Max(1f, GaldrConfig.HealPerKnowledge.Value);
            if (d.healProgress >= need)
            {
                int n = Mathf.FloorToInt(d.healProgress / need);
                d.healProgress -= n * need;
                Add(n, Lang.T("лечение союзников", "healing allies"));
            }
        }

        public static void OnRuneStone(Component stone, Humanoid user, bool hold)
        {
            PlayerMagicData d = D;
            if (hold || d == null || user == null || user != Player.m_localPlayer || stone == null) return;
            Vector3 p = stone.transform.position;
            // Stones are keyed by rounded x and z, so each position pays only once for this
            // player's data.
            string key = Mathf.RoundToInt(p.x) + "_" + Mathf.RoundToInt(p.z);
            if (d.stones.Contains(key)) return;
            d.stones.Add(key);
            Add(GaldrConfig.RuneStoneReward.Value, Lang.T("рунный камень", "runestone"));
        }
    }
}
