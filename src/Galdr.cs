/*
 * Awards magic knowledge for kills, boss victories, healing allies and reading rune stones, and
 * merges bursts of gains into one delayed message. It also keeps timed harvest auras that heal
 * players near a caster when allied damage lands nearby. It spawns tamed summons whose owner and
 * expiry are stored in network object data. That data is read back for ownership checks, PvP
 * hostility, hover text, periodic expiry sweeps and the follow, stay and dismiss commands. Some
 * enemies are tagged as rune-foes with a ward, silencer or mana-eater type, decided once by the
 * object's owner and shared through network data. Rewards.Tick and Summons.Sweep rely on being
 * called repeatedly; the Postfix methods take Harmony's __instance and __result parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Galdr {
    public static class Rewards {
        /// <summary>
        /// Add and Tick share these fields to merge several gains into one message: the running
        /// total, the time the first unannounced gain arrived, and the latest reason.
        /// </summary>
        private static float _pending, _pendingSince; private static string _pendingReason;
        private static float _activeUntil; // time until which the player is actively fighting
        /// <summary>
        /// Null when there is no MagicController instance, and each reward method returns early in
        /// that case.
        /// </summary>
        private static PlayerMagicData D => MagicController.Instance ? MagicController.Instance.Data : null;
        public static bool Active => Time.time < _activeUntil;
        /// <summary>
        /// Each call pushes the window to 15 seconds from now, and Active stays true until then.
        /// </summary>
        public static void MarkActive() { _activeUntil = Time.time + 15f; }
        /// <summary>
        /// Knowledge is credited immediately, but the message waits for Tick. The timer starts only
        /// when nothing is pending, so it counts from the first gain of a burst. A later reason
        /// replaces an earlier one.
        /// </summary>
        public static void Add(float amount, string reason, string source = "other") {
            if (D == null || amount <= 0) return;
            D.knowledge += amount; Stats.OnKnow(source, amount); MagicController.Instance.MarkDirty();
            if (_pending <= 0f) _pendingSince = Time.time;
            _pending += amount; _pendingReason = reason;
        }
        public static void Tick() {
            // Gains of 3 at t=10 and 4 at t=11 give one message of 7 at the first Tick after
            // t=11.5, with the second reason. A total of 0.4 rounds to 0 in the text.
            if (_pending > 0f && Time.time - _pendingSince > 1.5f) {
                MagicController.Msg(string.IsNullOrEmpty(_pendingReason) ? Lang.F("rewards.knowledge", Mathf.RoundToInt(_pending)) : Lang.F("rewards.knowledge_why", Mathf.RoundToInt(_pending), _pendingReason));
                _pending = 0f; _pendingReason = null;
            }
        }

        /// <summary>
        /// share scales the reward, a boss index of 0 or more selects the boss branch, and a
        /// negative index means an ordinary kill. Foci and Chronicle are notified before either
        /// branch.
        /// </summary>
        public static void OnKill(float share, int biome, int level, int boss) {
            if (D == null) return;
            Foci.OnKill(); Chronicle.Kill();
            if (boss >= 0) {
                bool first = !D.bosses.Contains(boss);
                // Boss indices past the end of BossFirst use its last entry. The same clamped
                // index is read from BossRepeat.
                int i = Mathf.Min(boss, GaldrConfig.BossFirst.Length - 1);
                float reward = first ? GaldrConfig.BossFirst[i].Value : GaldrConfig.BossRepeat[i].Value;
                // The boss is recorded here, so every later kill of the same boss takes the repeat
                // reward.
                if (first) D.bosses.Add(boss);
                Add(reward * share, GaldrConfig.BossTitle(boss) + (first ? Lang.T("rewards.first_victory") : ""), "boss");
            } else {
                float baseR = GaldrConfig.KillReward(biome);
                // Level 3 or higher uses Star2Mult, level 2 uses Star1Mult, and any other level
                // uses 1. For example, base 10, level 3, Star2Mult 2 and share 0.5 give 10
                // knowledge.
                float mult = level >= 3 ? GaldrConfig.Star2Mult.Value : level == 2 ? GaldrConfig.Star1Mult.Value : 1f;
                Add(baseR * mult * share, Lang.T("rewards.kill"), "kill");
            }
        }

        /// <summary>
        /// Healing builds up in healProgress and is paid out only in whole units of the configured
        /// amount. With a unit of 50, progress of 30 plus 80 healed gives 2 knowledge and leaves
        /// 10.
        /// </summary>
        public static void OnHealedAlly(float hp) {
            if (D == null || hp <= 0 || GaldrConfig.HealPerKnowledge.Value <= 0) return;
            D.healProgress += hp;
            // A configured value between 0 and 1 is treated as 1.
            float per = Mathf.Max(1f, GaldrConfig.HealPerKnowledge.Value);
            if (D.healProgress >= per) {
                int gain = Mathf.FloorToInt(D.healProgress / per);
                D.healProgress -= gain * per;
                Add(gain, Lang.T("rewards.healing_allies"), "heal");
            }
        }

        // Exploring a new rune stone — read (not hold) by the local player.
        public static void OnRuneStone(Component stone, Humanoid user, bool hold) {
            if (hold || D == null || user == null || user != Player.m_localPlayer || stone == null) return;
            Vector3 p = stone.transform.position;
            // The key uses rounded x and z and ignores height, so stones that round to the same
            // spot count only once.
            string key = Mathf.RoundToInt(p.x) + "_" + Mathf.RoundToInt(p.z);
            if (D.stones.Contains(key)) return;
            D.stones.Add(key);
            Add(GaldrConfig.RuneStoneReward.Value, Lang.T("rewards.runestone"), "stone");
        }
    }

    // ---------------------------------------------------------------- harvest aura

    public static class Auras {
        /// <summary>
        /// Holds the caster id, radius, expiry time and the fraction of damage returned as healing.
        /// </summary>
        private class Harvest { public long CasterId; public float Radius, Until, Pct; }
        private static readonly List<Harvest> Active = new List<Harvest>();
        public static void AddHarvest(long casterId, float radius, float duration, float pct) {
            Active.Add(new Harvest { CasterId = casterId, Radius = radius, Until = Time.time + duration, Pct = pct });
        }
        /// <summary>
        /// Expired auras are pruned first, and only damage from players or tamed creatures counts.
        /// For each aura whose caster is loaded and within radius of the attacker, every living
        /// player within radius of the caster heals dealt × Pct. For example, 40 damage at 0.1
        /// heals 4, and overlapping auras each heal.
        /// </summary>
        public static void OnDamageDealt(Character attacker, float dealt) {
            if (Active.Count == 0) return;
            Active.RemoveAll(h => h.Until < Time.time);
            if (Active.Count == 0) return;
            if (attacker == null || !(attacker.IsPlayer() || attacker.IsTamed())) return;
            foreach (Harvest h in Active) {
                Player caster = null;
                // The caster is looked up by id on each hit. If the caster is not loaded, the aura
                // is skipped but stays in the list until it expires.
                foreach (Player p in Player.GetAllPlayers()) if (p.GetPlayerID() == h.CasterId) { caster = p; break; }
                if (caster == null) continue;
                Vector3 pos = caster.transform.position;
                if (Vector3.Distance(attacker.transform.position, pos) > h.Radius) continue;
                float heal = dealt * h.Pct;
                foreach (Player ally in Player.GetAllPlayers())
                    if (!ally.IsDead() && Vector3.Distance(ally.transform.position, pos) <= h.Radius) ally.Heal(heal, true);
            }
        }
    }

    // ---------------------------------------------------------------------- summons

    public static class Summons {
        public const string SummonerKey = "galdr_summoner"; // ZDO long: owner player id
        public const string ExpireKey = "galdr_expire";    // ZDO long: expiry ticks

        /// <summary>
        /// The first prefab name that resolves is used. Returns null if the scene is missing or no
        /// name resolves, and the new creature faces the caster's flat forward.
        /// </summary>
        public static Character Spawn(Player caster, string[] prefabNames, Vector3 pos, float health, float lifetime) {
            if (ZNetScene.instance == null) return null;
            GameObject prefab = null;
            foreach (string n in prefabNames) { prefab = ZNetScene.instance.GetPrefab(n); if (prefab != null) break; }
            if (prefab == null) { Plugin.Log.LogWarning("Summon prefab not found: " + string.Join(", ", prefabNames)); return null; }
            Quaternion rot = Quaternion.LookRotation(Combat.FlatForward(caster));
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            Character c = go.GetComponent<Character>();
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(SummonerKey, caster.GetPlayerID());
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) UnityEngine.Object.Destroy(drop); // summons drop no loot
            if (c != null) {
                c.SetTamed(true);
                go.AddComponent<SummonCommand>();
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.SetFollowTarget(caster.gameObject);
                // A health of 0 or less keeps the prefab's own health.
                if (health > 0f) { c.SetMaxHealth(health); c.SetHealth(health); }
            }
            // Lifetime in seconds becomes 100-nanosecond ticks on network time, so 60 seconds adds
            // 600,000,000 ticks.
            if (nv != null && nv.IsValid() && ZNet.instance != null)
                nv.GetZDO().Set(ExpireKey, ZNet.instance.GetTime().Ticks + (long)(lifetime * 10000000));
            return c;
        }

        /// <summary>
        /// A player's side is its own id, and any other character's side is its summoner's id.
        /// </summary>
        private static long Side(Character c) { return c is Player p ? p.GetPlayerID() : OwnerOf(c); }
        /// <summary>
        /// Returns false when the id matches no loaded player.
        /// </summary>
        private static bool PvpOn(long id) { foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return p.IsPVPEnabled(); return false; }
        /// <summary>
        /// Returns 0 for null, for players, for an invalid network view, and for characters with no
        /// stored summoner.
        /// </summary>
        public static long OwnerOf(Character c) {
            if (c == null || c.IsPlayer()) return 0;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return 0;
            return nv.GetZDO().GetLong(SummonerHash, 0);
        }
        // only AllowPvp makes summons hostile to other players and their summons
        public static bool Hostile(Character a, Character b) {
            // Hostility needs AllowPvp at 0.5 or above and at least one side with a summoner. Both
            // sides must resolve to different non-zero ids, and both owners must have PvP on. For
            // example, player A against B's summon, with both PvP flags on, is hostile.
            if (a == null || b == null || GaldrConfig.AllowPvp.Value < 0.5f) return false;
            if (!a.IsTamed() && !b.IsTamed()) return false;
            if (!a.IsPlayer() && !b.IsPlayer() && (!a.IsTamed() || !b.IsTamed())) return false;
            long oa = OwnerOf(a), ob = OwnerOf(b);
            if (oa == 0 && ob == 0) return false;
            long sa = oa != 0 ? oa : Side(a), sb = ob != 0 ? ob : Side(b);
            if (sa == 0 || sb == 0 || sa == sb) return false;
            return PvpOn(sa) && PvpOn(sb);
        }
        /// <summary>
        /// This can only add hostility, never remove it. Any exception is swallowed, and the game's
        /// original result stands.
        /// </summary>
        public static void IsEnemyPostfix(Character a, Character b, ref bool __result) {
            if (__result) return;
            try { if (Hostile(a, b)) __result = true; } catch {}
        }

        // hovering over your own summon shows its commands under the name
        public static void HoverTextPostfix(Character __instance, ref string __result) {
            try {
                SummonCommand sc = __instance != null ? __instance.GetComponent<SummonCommand>() : null;
                // Command hints appear only on summons owned by the local player.
                if (sc == null || Player.m_localPlayer == null || OwnerOf(__instance) != Player.m_localPlayer.GetPlayerID()) return;
                // Plain key labels are used when no Localization instance exists.
                string key = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") : "[E] ";
                string key2 = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") : "[Shift + E] ";
                if (!string.IsNullOrEmpty(__result)) __result += "\n";
                // The hint names the action a use would take, so a following summon shows "stay".
                __result += key + Lang.T(sc.Following ? "summon.cmd_stay" : "summon.cmd_follow");
                __result += "\n" + key2 + Lang.T("summon.cmd_dismiss");
            } catch {}
        }

        private static float _nextSweep;
        public static void Sweep() {
            if (Time.time < _nextSweep || ZNet.instance == null || ZNetScene.instance == null) return;
            // Sweeps run at most once a second.
            _nextSweep = Time.time + 1f;
            long now = ZNet.instance.GetTime().Ticks;
            List<GameObject> expired = new List<GameObject>();
            foreach (Character c in Character.GetAllCharacters()) {
                if (c == null || c.IsPlayer()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // covers summons loaded without the command component too
                long exp = nv.GetZDO().GetLong(ExpireKey, 0);
                if (exp == 0) continue;
                // Summons that arrive without the command component get their loot removed and the
                // component added, so they behave like ones spawned here.
                if (c.GetComponent<SummonCommand>() == null) {
                    CharacterDrop drop = c.GetComponent<CharacterDrop>();
                    if (drop != null) UnityEngine.Object.Destroy(drop);
                    c.gameObject.AddComponent<SummonCommand>();
                }
                // Only the owner of the network object destroys it, so one client removes each
                // expired summon. Destruction happens after the scan finishes, not during it.
                if (nv.IsOwner() && now > exp) expired.Add(c.gameObject);
            }
            foreach (GameObject go in expired) Vanish(go);
        }
        private static void Vanish(GameObject go) {
            // Plays a burst effect one unit above the summon, using the id of the dark level-4
            // spell definition.
            Net.Fx(FxType.Burst, SpellDefs.Get(Element.Dark, 4).Id, go.transform.position + Vector3.up, Vector3.zero, 1.5f, 0.6f);
            ZNetScene.instance.Destroy(go);
        }
        public static bool Dismiss(Character c) {
            if (c == null || ZNetScene.instance == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            // Claims ownership if needed, then checks again. Returns false if the claim has not
            // taken effect yet.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return false;
            Vanish(c.gameObject);
            return true;
        }
        /// <summary>
        /// The stable hash of SummonerKey, computed once and used by OwnerOf to read the owner.
        /// </summary>
        private static readonly int SummonerHash = StringExtensionMethods.GetStableHashCode(SummonerKey);
    }

    // Use on your own summon toggles follow/stay; alternate use dismisses it
    public class SummonCommand : MonoBehaviour, Interactable {
        /// <summary>
        /// True whenever the AI has any follow target.
        /// </summary>
        public bool Following { get { MonsterAI ai = GetComponent<MonsterAI>(); return ai != null && ai.GetFollowTarget() != null; } }
        public bool Interact(Humanoid user, bool hold, bool alt) {
            if (hold) return false;
            Player p = user as Player;
            Character c = GetComponent<Character>();
            MonsterAI ai = GetComponent<MonsterAI>();
            // Holds are ignored, and only the owner of a living summon with an AI can command it.
            // Returning true marks the use as handled.
            if (p == null || c == null || ai == null || c.IsDead() || Summons.OwnerOf(c) != p.GetPlayerID()) return false;
            // The name is read before Dismiss removes the object. The action is counted even when
            // dismissal fails.
            if (alt) { string nm = c.GetHoverName(); if (Summons.Dismiss(c)) MagicController.Msg(Lang.F("summon.dismissed", nm)); Stats.Act("summon"); return true; }
            Stats.Act("summon");
            if (ai.GetFollowTarget() != null) {
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint(); // stands where it is and watches
                MagicController.Msg(Lang.F("summon.stays", c.GetHoverName()));
            } else {
                ai.SetFollowTarget(p.gameObject);
                MagicController.Msg(Lang.F("summon.follows", c.GetHoverName()));
            }
            return true;
        }
        /// <summary>
        /// Using items on a summon is never accepted.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // Rune-foes: after the first boss, some enemies may become warded (half spell damage),
    // silencers, or mana eaters that burn the local player's mana on hit.
    public class RuneFoe : MonoBehaviour {
        /// <summary>
        /// Key stores the rolled type in network data. Live lists every instance for MufflerNear to
        /// scan.
        /// </summary>
        public const string Key = "galdr_rune"; public static readonly List<RuneFoe> Live = new List<RuneFoe>();
        private Character _c; private ZNetView _nv; private float _next; private bool _visual;
        public int Type { get; private set; } // 0 none, 1 ward, 2 silencer, 3 thief

        /// <summary>
        /// Only non-players whose names match a list get the component. Whether they become
        /// rune-foes is rolled later in Update.
        /// </summary>
        public static void OnCharacterAwake(Character __instance) {
            if (__instance == null || __instance.IsPlayer()) return;
            if (Pick(Name(__instance)) == 0) return;
            if (__instance.GetComponent<RuneFoe>() == null) __instance.gameObject.AddComponent<RuneFoe>();
        }
        private static readonly string[] Muffle = { "goblinshaman", "greydwarf_shaman" };
        private static readonly string[] Thief = { "wraith", "ghost", "fenring_cultist", "draugr_elite", "blobelite" };
        private static readonly string[] Ward = { "draugr", "skeleton", "goblin", "goblinbrute", "fenring", "greydwarf_elite", "troll", "seeker", "charred" };
        /// <summary>
        /// Lowercases the name, strips "(clone)" and trims spaces.
        /// </summary>
        private static string Name(Character c) { return c.gameObject.name.ToLowerInvariant().Replace("(clone)", "").Trim(); }
        /// <summary>
        /// Lists are checked in a fixed order: friendly, exact silencer names, thief prefixes, then
        /// ward prefixes. So "draugr_elite" becomes 3 before the ward prefix "draugr" can match,
        /// and "greydwarf_shaman" becomes 2.
        /// </summary>
        private static int Pick(string n) {
            if (n.Contains("friendly")) return 0;
            foreach (string t in Muffle) if (n == t) return 2;
            foreach (string t in Thief) if (n.StartsWith(t)) return 3;
            foreach (string t in Ward) if (n.StartsWith(t)) return 1;
            return 0;
        }
        /// <summary>
        /// The base chance is 12% for thieves, 20% for silencers and 8% for any other type.
        /// </summary>
        private static float Chance(int t) { return t == 3 ? 0.12f : t == 2 ? 0.20f : 0.08f; }
        private void Awake() { _c = GetComponent<Character>(); _nv = GetComponent<ZNetView>(); Live.Add(this); }
        private void OnDestroy() { Live.Remove(this); }
        private void Update() {
            if (Time.time < _next || _c == null) return; _next = Time.time + 1.5f;
            if (_nv == null || !_nv.IsValid()) return;
            ZDO z = _nv.GetZDO(); int t = z.GetInt(Key, 0);
            // Only the owner rolls and writes the result. Other clients read it and keep polling
            // every 1.5 seconds while it is still 0.
            if (t == 0 && _nv.IsOwner()) {
                int pick = Pick(Name(_c));
                // A boss, a tamed creature, or no bosses defeated yet gives -1, which means never
                // rerolled. A ward with RuneFoes 1.5 has a 12% chance.
                t = pick > 0 && !_c.IsBoss() && !_c.IsTamed() && Progression.BossesDefeated() >= 1 && UnityEngine.Random.value < Chance(pick) * GaldrConfig.RuneFoes.Value ? pick : -1;
                z.Set(Key, t);
            }
            Type = t;
            if (t > 0 && !_visual && !Plugin.IsHeadless()) MakeVisual(t);
            // The component stops updating once the outcome is settled. Type stays set for Of to
            // read.
            if (t < 0 || (t > 0 && (_visual || Plugin.IsHeadless()))) enabled = false;
        }
        private void MakeVisual(int t) {
            _visual = true;
            float h = 1.6f;
            // Height runs from the feet to the head point, with a minimum of 1.2. If that throws,
            // the collider height is used instead.
            try { h = Mathf.Max(1.2f, _c.GetHeadPoint().y - _c.transform.position.y); } catch { Collider col = _c.GetComponent<Collider>(); if (col) h = Mathf.Max(1.2f, col.bounds.size.y); }
            float r = Mathf.Max(0.8f, _c.GetRadius() * 2f);
            if (t == 2) { // muffler: a wide pale ring on the ground
                DarkFx.SigilQuad(transform, transform.position + Vector3.up * 0.06f, r * 3.2f, new Color(0.7f, 0.72f, 0.75f), 1e9f, 12f).transform.SetParent(transform, true);
                return;
            }
            // Wards get a gold sigil and mana eaters a blue one, hovering just above the head.
            Color col2 = t == 1 ? new Color(1f, 0.78f, 0.35f) : new Color(0.4f, 0.65f, 1f);
            DarkFx.SigilQuad(transform, transform.position + Vector3.up * (h + 0.45f), r * 0.9f, col2, 1e9f, 40f).transform.SetParent(transform, true);
        }
        /// <summary>
        /// Returns 0 when there is no component, no roll yet, or a failed roll.
        /// </summary>
        public static int Of(Character c) { if (c == null) return 0; RuneFoe r = c.GetComponent<RuneFoe>(); return r != null && r.Type > 0 ? r.Type : 0; }
        public static string Suffix(int t) { switch (t) { case 1: return Lang.T("runefoes.runebound"); case 2: return Lang.T("runefoes.silencer"); case 3: return Lang.T("runefoes.mana_eater"); default: return ""; } }
        public static void HoverNamePostfix(Character __instance, ref string __result) { int t = Of(__instance); if (t > 0) __result += Suffix(t); }

        public static bool MufflerNear(Vector3 pos) {
            foreach (RuneFoe r in Live) {
                if (r == null || r.Type != 2 || r._c == null || r._c.IsDead()) continue;
                // Compares squared distance with 144, meaning any living silencer within 12
                // meters.
                if ((r.transform.position - pos).sqrMagnitude < 12f * 12f) return true;
            }
            return false;
        }
        public static void BeforeDamage(Character target, HitData hit) {
            // Only damage that Combat.IsOurs accepts is halved, and only against wards.
            if (Combat.IsOurs(hit) && Of(target) == 1) hit.m_damage.Modify(0.5f); // wards only
            if (target == Player.m_localPlayer && Of(hit.GetAttacker()) == 3) {
                MagicController mc = MagicController.Instance;
                // Each hit from a mana eater takes 20 mana, down to no lower than 0. Nothing
                // happens if mana is already 0.
                if (mc != null && mc.Data != null && mc.Mana > 0) { mc.Mana = Mathf.Max(0f, mc.Mana - 20f); MagicController.Msg(Lang.T("runefoes.the_mana_eater_burned_your")); }
            }
        }
        /// <summary>
        /// Any rune-foe type triples the reward multiplier.
        /// </summary>
        public static float RewardMult(Character c) { int t = Of(c); return t > 0 ? 3f : 1f; }
    }
}
