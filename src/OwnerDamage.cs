/*
 * Works out what happens to a character that is hit, on the peer that owns its network object, and
 * records who earned a reward if the hit kills it. Capture stores a snapshot in a DamageState, and
 * After reads it back after the damage. After does nothing unless Capture marked this peer as the
 * owner. Before changes the HitData itself: it records attackers, then applies burn filtering,
 * curse, shield and death save from the GaldrStatus component. GaldrStatus holds per-character
 * timers that Apply sets against Time.time, and its Update turns root and slow into movement-speed
 * multipliers. MobBiome maps a prefab or trophy name to a biome number through a prefix table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Обработка урона у владельца цели: модификаторы состояния, учёт атакующих и награда за убийство.
    public static class OwnerDamage
    {
        // Пропускать ли ванильный тик огня: чистый огненный урон по цели, которую жжём мы, отсекается.
        public static bool AllowVanillaTick(Character c, HitData hit)
        {
            // Our own hits, and hits with no fire, always pass. A hit is only held back when it is
            // pure fire and the target's burn is active or ended less than a second ago. For
            // example, with BurnUntil 10, a pure fire tick at time 10.5 is dropped, but one at
            // 11.5 passes.
            if (Combat.IsOurs(hit) || hit.m_damage.m_fire <= 0f) return true;
            GaldrStatus s = c.GetComponent<GaldrStatus>();
            if (s == null || s.BurnUntil + 1f < Time.time) return true;
            // A hit counts as pure fire when its total differs from its fire part by under 0.01: a
            // total of 5 with 5 fire is dropped, while 8 with 5 fire passes.
            return !(Mathf.Abs(hit.GetTotalDamage() - hit.m_damage.m_fire) < 0.01f);
        }

        /// <summary>
        /// Steps run in a fixed order: foe scroll, attacker record, burn zeroing, curse, shield,
        /// then death save. So the shield absorbs the already cursed amount, and the save judges
        /// what is left after the shield.
        /// </summary>
        public static void Before(Character c, HitData hit)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Свиток против враждебного — до всего счёта урона.
            RuneFoe.BeforeDamage(c, hit);
            float now = Time.time;

            // Учёт урона для выдачи награды.
            Character attacker = hit.GetAttacker();
            // Our spell hits credit the casting player with a full share of 1. Any other attacker
            // credits the id stored in its ZDO under "galdr_summoner", if that id is nonzero, with
            // the configured summon share.
            if (Combat.IsOurs(hit))
            {
                Player p = attacker as Player;
                if (p != null) GaldrStatus.Of(c).AddAttacker(p.GetPlayerID(), 1f);
            }
            else if (attacker != null)
            {
                // Урон призванного моба засчитывается призвавшему.
                ZNetView anv = attacker.GetComponent<ZNetView>();
                if (anv != null && anv.IsValid())
                {
                    long summoner = anv.GetZDO().GetLong("galdr_summoner", 0L);
                    if (summoner != 0L) GaldrStatus.Of(c).AddAttacker(summoner, GaldrConfig.SummonShare.Value);
                }
            }

            // This uses GetComponent rather than Of, so a target that was never given a status
            // gets no modifiers. Recording an attacker above may already have created the
            // component.
            GaldrStatus s = c.GetComponent<GaldrStatus>();
            if (s == null) return;

            // Ванильный тик горения поверх нашего обнуляем: горение считаем только мы.
            if (s.IsBurning && !Combat.IsOurs(hit) && hit.m_damage.m_fire > 0f
                && Mathf.Abs(hit.GetTotalDamage() - hit.m_damage.m_fire) < 0.01f)
                hit.m_damage.m_fire = 0f;

            // A curse multiplies every damage type: a bonus of 0.25 turns a 20-damage hit into 25.
            if (s.CurseUntil > now && s.CurseBonus > 0f)
                hit.m_damage.Modify(1f + s.CurseBonus);

            if (s.ShieldUntil > now && s.Shield > 0f)
            {
                float total = hit.GetTotalDamage();
                // The total > 0 check keeps the division below from running with a zero divisor.
                if (total > 0f)
                {
                    // For example, with total 30 and shield 10, the absorb is 10, the shield drops
                    // to 0 and the damage is scaled by 20/30. With total 5 and shield 10,
                    // everything is absorbed and 5 shield remains.
                    float absorb = Mathf.Min(total, s.Shield);
                    s.Shield -= absorb;
                    hit.m_damage.Modify((total - absorb) / total);
                    // The attacker != c check keeps a character from slowing itself with its own
                    // damage.
                    if (s.ShieldSlowsAttackers && attacker != null && attacker != c)
                        Net.Effect(attacker, EffectType.Slow, 3f, 0.7f);
                }
            }

            if (s.SaveUntil > now)
            {
                float total = hit.GetTotalDamage();
                // The save triggers only if the whole remaining hit would bring health to 0 or
                // below. It then zeroes the hit and sets health to max(1, max health × SavePct):
                // 200 max health at 0.3 gives 60. Clearing SaveUntil makes the save single-use.
                if (c.GetHealth() - total <= 0f)
                {
                    hit.m_damage.Modify(0f);
                    c.SetHealth(Mathf.Max(1f, c.GetMaxHealth() * s.SavePct));
                    s.SaveUntil = 0f;
                    Net.Fx(FxType.Burst, SpellDefs.Get(Element.Life, 5).Id, c.GetCenterPoint(), Vector3.zero, 2.5f);
                    // The message is shown only when the saved character is the local player.
                    if (c == Player.m_localPlayer) MagicController.Msg(Lang.T("Спасён", "Saved from death"));
                }
            }
        }

        /// <summary>
        /// Snapshot taken before damage is applied. If this peer is not the owner, Owner stays
        /// false and After returns at once. WasAlive requires both not dead and health above zero.
        /// </summary>
        public static void Capture(Character c, DamageState st, HitData hit)
        {
            ZNetView nv0 = c.GetComponent<ZNetView>();
            st.Owner = nv0 != null && nv0.IsValid() && nv0.IsOwner();
            if (!st.Owner) return;
            st.WasAlive = !c.IsDead() && c.GetHealth() > 0f;
            st.HpBefore = c.GetHealth();
            st.IsPlayer = c.IsPlayer();
            st.Level = c.GetLevel();
            st.Pos = c.transform.position;
            st.Tamed = c.IsTamed();
            st.Biome = MobBiome.Of(c);   // до смерти: клиенту приходит уже битый объект.
            // The boss's slot: 0-6 for the first seven, after them the bosses other mods add, -1 for
            // a creature that is no boss or a boss Bosses doesn't know.
            st.Boss = Bosses.IndexOf(c);
        }

        /// <summary>
        /// A ZNetView that is no longer valid is treated as a kill with hpAfter left at 0. In that
        /// case dealt equals the full HpBefore: 50 before gives 50 dealt, while 50 before and 35
        /// after gives 15.
        /// </summary>
        public static void After(Character c, HitData hit, DamageState st)
        {   // После урона, только у владельца цели.
            if (st == null || !st.Owner) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            bool valid = nv != null && nv.IsValid();
            float hpAfter = 0f;
            bool dead;
            if (!valid) dead = true;               // ZDO уже ушёл — значит убит.
            else { hpAfter = c.GetHealth(); dead = c.IsDead() || hpAfter <= 0f; }

            Character attacker = hit.GetAttacker();
            float dealt = st.HpBefore - hpAfter;
            if (dealt > 0f && attacker != null) Auras.OnDamageDealt(attacker, dealt);

            // Награда — только за смертельный удар по живому не-игроку.
            if (!st.WasAlive || st.IsPlayer || !dead) return;
            if (st.Tamed) return;     // за ручного зверя награды нет.

            GaldrStatus s = c.GetComponent<GaldrStatus>();
            // Each recorded share is scaled by the foe-scroll multiplier, and the multiplier is
            // also passed along. With no status component, Net.Kill is still called with an empty
            // map. Clearing Attackers afterwards stops the same shares from being paid twice.
            var merit = new Dictionary<long, float>();
            // Множитель награды от свитка против враждебного.
            float amp = RuneFoe.RewardMult(c);
            if (s != null) foreach (var kv in s.Attackers) merit[kv.Key] = kv.Value * amp;
            Net.Kill(merit, st.Biome, st.Level, st.Boss, st.Pos, amp);
            if (s != null) s.Attackers.Clear();
        }
    }

    /// <summary>
    /// Per-character effect state. Every *Until field is a Time.time deadline, and an effect is
    /// active only while its deadline is later than now.
    /// </summary>
    public class GaldrStatus : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;

        /// <summary>
        /// Maps player id to reward share. It is emptied when more than 60 seconds pass between
        /// recorded attacks.
        /// </summary>
        public readonly Dictionary<long, float> Attackers = new Dictionary<long, float>();
        private float _lastAttackTime;

        /// <summary>
        /// _slowFactor multiplies movement speeds while _slowUntil is in the future: 0 stops
        /// movement and 1 leaves it unchanged.
        /// </summary>
        private float _slowFactor = 1f, _slowUntil;
        private float _rootUntil;
        public float RootImmuneUntil;   // PvP: a root before this time only slows (Net.OnEffect)
        public float CurseUntil, CurseBonus;
        public float Shield, ShieldUntil;
        public bool ShieldSlowsAttackers;
        public float SaveUntil, SavePct;
        public float BurnUntil;
        /// <summary>
        /// Set by Burn so that Update removes the vanilla Burning effect once, when our burn ends.
        /// </summary>
        private bool _burnLit;

        /// <summary>
        /// Returns the existing component or adds one, so callers always get a status to write
        /// into.
        /// </summary>
        public static GaldrStatus Of(Character c)
        {
            GaldrStatus s = c.GetComponent<GaldrStatus>();
            return s != null ? s : c.gameObject.AddComponent<GaldrStatus>();
        }

        private void Awake() { _c = GetComponent<Character>(); _nv = GetComponent<ZNetView>(); }
        private bool IsOwner() { return _nv != null && _nv.IsValid() && _nv.IsOwner(); }

        public void Apply(EffectType type, float duration, float value)
        {
            float now = Time.time;
            switch (type)
            {
                case EffectType.Slow:
                    // The strongest slow wins while one is active. If 0.5 is running and 0.7
                    // arrives, the factor stays 0.5 but the end time still extends to the later of
                    // the two.
                    if (_slowUntil < now || value < _slowFactor) _slowFactor = Mathf.Clamp01(value);
                    _slowUntil = Mathf.Max(_slowUntil, now + duration);
                    break;
                case EffectType.Thaw:
                    _rootUntil = 0f; _slowUntil = 0f;   // оковку снимает огонь
                    break;
                case EffectType.Root:
                    _rootUntil = Mathf.Max(_rootUntil, now + duration);
                    break;
                case EffectType.Curse:
                    // Both the curse bonus and its deadline keep the larger of the old (if still
                    // active) and the new value.
                    CurseBonus = Mathf.Max(CurseUntil > now ? CurseBonus : 0f, value);
                    CurseUntil = Mathf.Max(CurseUntil, now + duration);
                    break;
                case EffectType.Shield:
                case EffectType.ShieldSlow:
                    // The shield amount keeps the larger value, but its deadline restarts from
                    // now. The last applied type decides whether attackers are slowed.
                    Shield = Mathf.Max(ShieldUntil > now ? Shield : 0f, value);
                    ShieldUntil = now + duration;
                    ShieldSlowsAttackers = type == EffectType.ShieldSlow;
                    break;
                case EffectType.DeathSave:
                    // The restored health fraction is kept within 0.05 to 1 of max health.
                    SavePct = Mathf.Clamp(value, 0.05f, 1f);
                    SaveUntil = Mathf.Max(SaveUntil, now + duration);
                    break;
                case EffectType.Douse:
                    // Гасит горение.
                    BurnUntil = Mathf.Min(BurnUntil, now);
                    break;
                case EffectType.Burn:
                    // Продлевает горение до самого позднего срока.
                    BurnUntil = Mathf.Max(BurnUntil, now + duration);
                    _burnLit = true;
                    break;
                case EffectType.Cleanse:
                    // Shield and death save are left untouched. _burnLit stays set, so the next
                    // owner Update still removes the vanilla Burning effect.
                    _slowUntil = 0f; _rootUntil = 0f; CurseUntil = 0f; BurnUntil = 0f;
                    RemoveVanillaDebuffs();
                    break;
            }
        }

        // Снять ванильные дебаффы через штатный SEMan.
        private void RemoveVanillaDebuffs()
        {
            if (_c == null) return;
            SEMan sem = _c.GetSEMan();
            if (sem == null) return;
            string[] names = { "Burning", "Poison", "Frost", "Spirit", "Smoked", "Tared", "Wet" };
            // Status effects are keyed by the stable hash of their name, so each name is hashed
            // before removal.
            foreach (string n in names) sem.RemoveStatusEffect(n.GetStableHashCode(), true);
        }
        public bool IsRooted { get { return _rootUntil > Time.time; } }

        /// <summary>
        /// A higher share replaces a lower one but never the reverse: 0.5 then 1 gives 1, and 1
        /// then 0.5 stays 1.
        /// </summary>
        public void AddAttacker(long playerId, float share)
        {
            if (Time.time - _lastAttackTime > 60f) Attackers.Clear();
            _lastAttackTime = Time.time;
            float cur;
            if (!Attackers.TryGetValue(playerId, out cur) || share > cur) Attackers[playerId] = share;
        }

        public static readonly int BurningHash = "Burning".GetStableHashCode();
        /// <summary>
        /// Static, so the extinguish debug line is written only once for all characters.
        /// </summary>
        private static bool _loggedExtinguish;
        public bool IsBurning { get { return BurnUntil > Time.time; } }

        /// <summary>
        /// Runs on every peer, but only the owner changes speeds. Other peers put back any speeds
        /// they changed.
        /// </summary>
        private void Update()
        {
            if (_c == null) return;
            float now = Time.time;
            // Когда наше горение кончилось, владелец снимает ванильный эффект «Горение».
            if (_burnLit && BurnUntil <= now && IsOwner())
            {
                _burnLit = false;
                SEMan semb = _c.GetSEMan();
                if (semb != null)
                {
                    bool had = semb.HaveStatusEffect(BurningHash);
                    semb.RemoveStatusEffect(BurningHash, true);
                    if (!_loggedExtinguish) { _loggedExtinguish = true; Plugin.Log.LogDebug("Горение: потушил цель (горела: " + had + ", после: " + semb.HaveStatusEffect(BurningHash) + ")"); }
                }
            }

            float mult = 1f;
            // A root overrides a slow, giving a multiplier of 0.
            if (_rootUntil > now) mult = 0f;
            else if (_slowUntil > now) mult = _slowFactor;

            if (!IsOwner()) { Restore(); return; }

            if (mult < 0.999f)
            {
                // Base speeds are captured once while an effect is applied, so each frame
                // multiplies the originals instead of compounding. Restore writes them back and
                // clears the flag.
                if (!_applied)
                {
                    _walk = _c.m_walkSpeed; _speed = _c.m_speed; _run = _c.m_runSpeed; _swim = _c.m_swimSpeed; _crouch = _c.m_crouchSpeed;
                    _applied = true;
                }
                _c.m_walkSpeed = _walk * mult; _c.m_speed = _speed * mult; _c.m_runSpeed = _run * mult;
                _c.m_swimSpeed = _swim * mult; _c.m_crouchSpeed = _crouch * mult;
            }
            else Restore();
        }

        private bool _applied;
        private float _walk, _speed, _run, _swim, _crouch;

        private void Restore()
        {
            if (!_applied || _c == null) return;
            _c.m_walkSpeed = _walk; _c.m_speed = _speed; _c.m_runSpeed = _run;
            _c.m_swimSpeed = _swim; _c.m_crouchSpeed = _crouch;
            _applied = false;
        }

        /// <summary>
        /// Restores speeds so a destroyed status never leaves its character slowed.
        /// </summary>
        private void OnDestroy() { Restore(); }
    }

    public static class MobBiome
    {
        // Биом по имени (у трофея отбрасывается префикс «trophy»); таблица просматривается с конца.
        public static int OfName(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // The "trophy" prefix is 6 characters: "TrophyDeer" becomes "deer" and maps to 1.
            if (n.StartsWith("trophy")) n = n.Substring(6);
            // Scanning from the last row means later rows win over earlier ones on shared
            // prefixes. "blobtar" matches row 16 before "blob" in row 2 is reached.
            for (int i = Table.Length - 1; i >= 0; i--)
                for (int j = 1; j < Table[i].Length; j++)
                    if (n.StartsWith(Table[i][j])) return int.Parse(Table[i][0]);
            // Returns -1 when no prefix matches; OfName has no world fallback.
            return -1;
        }

        public static int Of(Character c)
        {
            // По имени префаба, иначе — Heightmap.FindBiome в точке, где стоит моб.
            string n = c.gameObject.name.ToLowerInvariant().Replace("(clone)", "").Trim();
            for (int i = Table.Length - 1; i >= 0; i--)
                for (int j = 1; j < Table[i].Length; j++)
                    if (n.StartsWith(Table[i][j]) || n == Table[i][j]) return int.Parse(Table[i][0]);
            // Used when no name matches: the biome at the character's position, cast to int.
            return (int)Heightmap.FindBiome(c.transform.position);
        }

        /// <summary>
        /// The first entry of each row is the number returned, and the rest are lowercase name
        /// prefixes.
        /// </summary>
        private static readonly string[][] Table = new[]
        {
            new[] { "1",  "boar", "neck", "greyling", "deer", "eikthyr" },
            new[] { "8",  "greydwarf", "troll", "frosttroll", "skeleton", "ghost", "bjorn", "gdking" },
            new[] { "2",  "draugr", "blob", "leech", "surtling", "wraith", "abomination", "bonemass", "kvastur" },
            new[] { "4",  "wolf", "fenring", "cultist", "hatchling", "stonegolem", "sgolem", "ulv", "bat", "dragon" },
            new[] { "16", "goblin", "deathsquito", "lox", "unbjorn", "undeadbjorn", "blobtar", "growth" },
            new[] { "512", "seeker", "gjall", "tick", "dverger", "dvergr", "hare", "seekerqueen" },
            new[] { "32", "charred", "morgen", "asksvin", "volture", "fallenvalkyrie", "bloblava", "bonemaw", "fader" },
            new[] { "256", "serpent" }
        };
    }
}
