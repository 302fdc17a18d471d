/*
 * Turns some non-player characters into rune foes of three kinds and applies their effects. A
 * character-awake hook attaches the component to matching names. Update then has the owner roll
 * the kind once and store it in the ZDO, so every peer reads the same value, and it adds a sigil
 * visual. Static helpers read the kind to tag hover names, halve our damage against type 1, drain
 * the local player's mana on type 3 hits, find nearby type 2 foes and triple rewards.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Rune-bound foes: runebound ward their hides, silencers snuff spells, mana eaters burn your mana.
    public class RuneFoe : MonoBehaviour
    {
        public const string Key = "galdr_rune";
        /// <summary>
        /// Every component registers itself in Awake and removes itself in OnDestroy, and
        /// MufflerNear scans this list.
        /// </summary>
        public static readonly List<RuneFoe> Live = new List<RuneFoe>();
        /// <summary>
        /// Type is 0 before the first sync and -1 after a failed roll. Otherwise it is 1 for
        /// runebound, 2 for silencer or 3 for mana eater.
        /// </summary>
        public int Type { get; private set; }

        /// <summary>
        /// Muffle names must match exactly, while Thief and Ward names match as prefixes.
        /// </summary>
        static readonly string[] Muffle = new string[] { "goblinshaman", "greydwarf_shaman" };
        static readonly string[] Thief  = new string[] { "wraith", "ghost", "fenring_cultist", "draugr_elite", "blobelite" };
        static readonly string[] Ward   = new string[] { "draugr", "skeleton", "goblin", "goblinbrute", "fenring",
                                                         "greydwarf_elite", "troll", "seeker", "charred" };

        Character _c;
        ZNetView _nv;
        float _next;
        bool _visual;

        public static void OnCharacterAwake(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            if (Pick(Name(__instance)) == 0) return;
            if (__instance.GetComponent<RuneFoe>() == null) __instance.gameObject.AddComponent<RuneFoe>();
        }

        static string Name(Character c)
        {
            // For example, "Troll(Clone)" becomes "troll".
            return c.gameObject.name.ToLowerInvariant().Replace("(clone)", "").Trim();
        }

        static int Pick(string n)
        {
            // The checks run in order, so "draugr_elite" matches Thief and gets 3 before the
            // "draugr" Ward prefix could give it 1.
            if (n.Contains("friendly")) return 0;
            foreach (string m in Muffle) if (n == m) return 2;
            foreach (string t in Thief) if (n.StartsWith(t)) return 3;
            foreach (string w in Ward) if (n.StartsWith(w)) return 1;
            return 0;
        }

        /// <summary>
        /// The chance is 12% for mana eaters, 20% for silencers and 8% for anything else, before
        /// the RuneFoes multiplier.
        /// </summary>
        static float Chance(int t) { return t == 3 ? 0.12f : t == 2 ? 0.2f : 0.08f; }

        void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            Live.Add(this);
        }

        void OnDestroy()
        {
            Live.Remove(this);
        }

        void Update()
        {
            // The check runs once every 1.5 seconds.
            if (Time.time < _next || _c == null) return;
            _next = Time.time + 1.5f;
            if (_nv == null || !_nv.IsValid()) return;
            ZDO z = _nv.GetZDO();
            int t = z.GetInt(Key, 0);
            // Only the owner rolls, and only while the key is unset. It writes either p or -1,
            // never 0, so the roll happens once and other peers just read the result.
            if (t == 0 && _nv.IsOwner())
            {
                int p = Pick(Name(_c));
                // For example, a mana eater with RuneFoes at 1 has a 0.12 chance, but only if at
                // least one boss is defeated and it is neither a boss nor tamed.
                t = (p > 0 && !_c.IsBoss() && !_c.IsTamed() && Progression.BossesDefeated() >= 1f
                     && UnityEngine.Random.value < Chance(p) * GaldrConfig.RuneFoes.Value) ? p : -1;
                z.Set(Key, t);
            }
            Type = t;
            // _visual keeps the sigil from being built twice, and headless instances never build
            // it.
            if (t > 0 && !_visual && !Plugin.IsHeadless()) MakeVisual(t);
        }

        void MakeVisual(int t)
        {
            _visual = true;
            // Height has a floor of 1.2 and radius a floor of 0.8. A silencer gets a ground sigil
            // 3.2r wide, and the others get a head sigil in gold for type 1 or blue for type 3.
            float h = Mathf.Max(1.2f, _c.GetHeadPoint().y - _c.transform.position.y);
            float r = Mathf.Max(0.8f, _c.GetRadius() * 2f);
            if (t == 2)
            {
                GameObject d = DarkFx.SigilQuad(transform, transform.position + Vector3.up * 0.06f,
                    r * 3.2f, new Color(0.7f, 0.72f, 0.75f), 1e9f, 12f, null);
                d.transform.SetParent(transform, true);
                return;
            }
            Color c = t == 1 ? new Color(1f, 0.78f, 0.35f) : new Color(0.4f, 0.65f, 1f);
            GameObject s = DarkFx.SigilQuad(transform, transform.position + Vector3.up * (h + 0.45f), r * 0.9f, c, 1e9f, 40f, null);
            s.transform.SetParent(transform, true);
        }

        public static int Of(Character c)
        {
            if (c == null) return 0;
            RuneFoe f = c.GetComponent<RuneFoe>();
            return (f != null && f.Type > 0) ? f.Type : 0;
        }

        public static string Suffix(int t)
        {
            switch (t)
            {
                case 1: return Lang.T(" <color=#ffc860>(рунный)</color>", " <color=#ffc860>(runebound)</color>");
                case 2: return Lang.T(" <color=#b8bcc4>(глушитель)</color>", " <color=#b8bcc4>(silencer)</color>");
                case 3: return Lang.T(" <color=#6fa8ff>(пожиратель маны)</color>", " <color=#6fa8ff>(mana eater)</color>");
                default: return "";
            }
        }

        public static void HoverNamePostfix(Character __instance, ref string __result)
        {
            int t = Of(__instance);
            if (t > 0) __result = __result + Suffix(t);
        }

        public static bool MufflerNear(Vector3 pos)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                RuneFoe f = Live[i];
                if (f == null || f.Type != 2 || f._c == null || f._c.IsDead()) continue;
                // 144 is 12 squared, so the range is 12 units.
                if ((f.transform.position - pos).sqrMagnitude < 144f) return true;
            }
            return false;
        }

        public static void BeforeDamage(Character target, HitData hit)
        {
            // Our damage against a runebound foe is halved.
            if (Combat.IsOurs(hit) && Of(target) == 1) hit.m_damage.Modify(0.5f);
            if (target == Player.m_localPlayer && Of(hit.GetAttacker()) == 3)
            {
                MagicController m = MagicController.Instance;
                if (m != null && m.Data != null && m.Mana > 0f)
                {
                    // The drain is 20 mana, clamped at zero, and applies only while the player has
                    // mana.
                    m.Mana = Mathf.Max(0f, m.Mana - 20f);
                    MagicController.Msg(Lang.T("Пожиратель выжег ману", "The mana eater burned your mana"));
                }
            }
        }

        public static float RewardMult(Character c)
        {
            // Any rune foe gives three times the reward.
            return Of(c) > 0 ? 3f : 1f;
        }
    }
}
