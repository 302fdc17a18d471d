/*
 * Decides, every few seconds, whether the local player should get one tip from a fixed, ordered
 * list, and separately watches the guide book's page count. Tick throttles itself to one pass
 * every 3 seconds and runs the page check first. It then applies shared gates: a native element of
 * zero or above, a living player, 90 seconds since the player object appeared and 150 seconds
 * since MarkShown was last called. Candidates are tried top to bottom; each needs its Progression
 * flag unseen and its situation true, and the first one that Progression.Hugin accepts ends the
 * pass.
 */
using UnityEngine;

namespace Galdr
{
    /// <summary>One-off tips shown when the situation they describe first comes up, spaced apart and never right after joining.</summary>
    public static class Hints
    {
        /// <summary>
        /// Both are seconds of Time.time: Gap is the minimum spacing after MarkShown, and AfterJoin
        /// is the quiet period after a new local player object is seen.
        /// </summary>
        const float Gap = 150f;
        const float AfterJoin = 90f;

        /// <summary>
        /// Time.time before which Tick does nothing; it starts at 0, so the first call runs a full
        /// pass.
        /// </summary>
        static float _next;
        /// <summary>
        /// The player object the join time belongs to; seeing a different object restarts the
        /// AfterJoin wait.
        /// </summary>
        static Player _for;
        static float _nextPages;
        /// <summary>
        /// Starts far in the past so the Gap test passes until MarkShown is first called.
        /// </summary>
        static float _lastShown = -9999f;
        static float _joinedAt = -1f;

        /// <summary>
        /// Restarts the Gap spacing from now; Tick never writes _lastShown itself, so the spacing
        /// only takes effect once something calls this.
        /// </summary>
        public static void MarkShown()
        {
            _lastShown = Time.time;
        }

        static PlayerMagicData D
        {
            // Null while there is no controller or its Data has not been loaded yet, which Tick
            // treats as nothing to do.
            get { return MagicController.Instance != null ? MagicController.Instance.Data : null; }
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || D == null)
                return;
            // Comparing object identity catches both a first join and a character switch; for
            // example, a new player at t=100 blocks tips until t=190.
            if (p != _for)
            {
                _for = p;
                _joinedAt = Time.time;
            }
            if (Time.time < _next)
                return;
            // The throttle is set only after the early returns above, so a missing player or
            // missing data does not postpone the next check.
            _next = Time.time + 3f;

            // Runs before the tip gates, so page announcements still happen during the join wait,
            // within Gap, while dead or with windows open.
            CheckBookPages(p);

            // Example: joined at t=100 and MarkShown at t=300; tips are allowed again only from
            // t=450, because 300+150 is later than 100+90.
            if (D.native < 0 || p.IsDead() || Time.time - _joinedAt < AfterJoin || Time.time - _lastShown < Gap)
                return;
            // No tips while any of the mod's windows or the book is up.
            if (MagicController.Instance.UiOpen || BookWindow.IsOpen)
                return;

            // Ordered by priority: a tip whose Hugin call returns true stops the pass, while a
            // false result falls through to the next candidate.
            if (!Progression.Seen("galdr_runefoe") && RuneFoeNear(p)
                && Progression.Hugin("galdr_runefoe", Lang.T("Враги с рунами", "Rune-wise foes"),
                    Lang.T("Берегитесь: некоторые твари этого мира тоже помнят руны. Над рунным горит золотой знак, и гальдр ранит его вдвое слабее — тут нужен топор. Синий знак носит пожиратель: его удары выжигают ману. Серый круг стелется под глушителем, и рядом с ним руны почти немы. Убейте его первым. За таких врагов руны дают втрое больше Знаний.",
                           "Beware: some creatures of this world remember the runes too. A golden sign burns above the runebound, and galdr wounds it half as much — that is work for an axe. The mana eater bears a blue sign: its blows burn away your mana. A grey circle spreads beneath the silencer, and near it the runes fall almost silent. Slay it first. Such foes are worth three times the Knowledge.")))
                return;

            if (!Progression.Seen("galdr_trophy") && HasTrophy(p)
                && Progression.Hugin("galdr_trophy", Lang.T("Трофеи", "Trophies"),
                    Lang.T("Трофеи можно возложить на рунный алтарь. За первый трофей каждого существа руны щедро платят Знаниями, за повторные — скупо. Подойдите к алтарю и нажмите цифру ячейки, в которой лежит трофей.",
                           "Trophies may be laid upon the rune altar. The runes pay generously in Knowledge for the first trophy of each creature, sparingly for the rest. Approach the altar and press the number of the hotbar slot that holds the trophy.")))
                return;

            if (!Progression.Seen("galdr_wet") && Conditions.PlayerWet
                && Progression.Hugin("galdr_wet", Lang.T("Сырость", "Wet"),
                    Lang.T("Вы промокли. Огонь в ваших руках слабеет, а молния может ударить и по вам самим. Обсушитесь у огня, прежде чем колдовать.",
                           "You are wet. Fire weakens in your hands, and lightning may strike you as well. Dry yourself by a fire before casting.")))
                return;

            if (!Progression.Seen("galdr_heavy") && ArmorSets.HeavyForeign(p) > 0
                && Progression.Hugin("galdr_heavy", Lang.T("Тяжёлое железо", "Heavy iron"),
                    Lang.T("Тяжёлая броня, чуждая вашей стихии, глушит руны, и мана восстанавливается медленнее. Броня вашей стихии и сшитые из Эйтра одеяния не мешают.",
                           "Heavy armor foreign to your element dulls the runes, and your mana returns more slowly. Armor of your own element and eitr-weave garments do not hinder you.")))
                return;

            // Needs a top tier of 2 or more in the native element, and the environment multiplier
            // of that element's tier-1 spell must stray more than 0.01 from 1; for example, 1.2 or
            // 0.85 qualifies and 1.005 does not.
            if (!Progression.Seen("galdr_weather") && Progression.TopTier((Element)D.native) >= 2
                && Mathf.Abs(Conditions.EnvMult(SpellDefs.Get((Element)D.native, 1)) - 1f) > 0.01f
                && Progression.Hugin("galdr_weather", Lang.T("Погода", "Weather"),
                    Lang.T("Стихии чувствуют погоду, время суток и землю, по которой вы ступаете. Сейчас что-то помогает вашей стихии или мешает ей. Что именно — написано в окне гальдра, под силой заклинания.",
                           "The elements feel the weather, the hour and the land beneath your feet. Something aids or hinders your element now. The galdr window tells you what, beneath the spell's power.")))
                return;

            if (!Progression.Seen("galdr_trick") && HasTrick(p)
                && Progression.Hugin("galdr_trick", Lang.T("Приём", "Technique"),
                    Lang.T("Вы нашли обрывок чужих записей. Прочтите его, и одно из ваших заклинаний навсегда изменится.",
                           "You have found a scrap of another's notes. Read it, and one of your spells will change for good.")))
                return;

            // Last in line, so its Hugin result needs no early return.
            if (!Progression.Seen("galdr_focus") && Progression.BossesDefeated() >= 1)
            {
                Progression.Hugin("galdr_focus", Lang.T("Фокус", "Focus"),
                    Lang.T("Павший повержен, и теперь руны послушаются фокуса. Фокус носят вместо оберега, а создают на верстаке и в кузнице. Он щедро помогает одной стихии, но всегда берёт что-то взамен.",
                           "A Forsaken has fallen, and now the runes will heed a focus. It is worn in place of a trinket and made at the workbench and the forge. It aids one element generously, but always takes something in return."));
            }
        }

        static bool RuneFoeNear(Player p)
        {
            foreach (RuneFoe f in RuneFoe.Live)
            {
                // Null entries and entries with Type 0 or below are skipped.
                if (f == null || f.Type <= 0)
                    continue;
                // Comparing squared distance against 900 means within 30 units, without a square
                // root.
                if ((f.transform.position - p.transform.position).sqrMagnitude < 30f * 30f)
                    return true;
            }
            return false;
        }

        static bool HasTrophy(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null)
                return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // One trophy-type item anywhere in the inventory is enough.
                if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    return true;
            }
            return false;
        }

        static bool HasTrick(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null)
                return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // A null definition is skipped; only the Trick kind counts.
                ManaFoods.Def def = ManaFoods.Of(item);
                if (def != null && def.Kind == ManaFoods.Kind.Trick)
                    return true;
            }
            return false;
        }

        /// <summary>Announces pages added to the read book since the count was last stored.</summary>
        static void CheckBookPages(Player p)
        {
            // Has its own 10-second throttle, independent of the 3-second tip pass and its gates.
            if (Time.time < _nextPages)
                return;
            _nextPages = Time.time + 10f;
            // Nothing is counted or stored until the player has read the guide book.
            if (!GuideBook.HasRead(p))
                return;

            int pages = BookText.Pages().Count;
            // Zero or below means no count is stored yet: the current count becomes the baseline
            // silently, so a first read never announces every page.
            if (D.bookPages <= 0)
            {
                D.bookPages = pages;
                MagicController.Instance.MarkDirty();
                return;
            }
            // Example: stored 12 and the book now has 14, so 14 is stored, saved and announced
            // once; a smaller count changes nothing, so the stored count never drops.
            if (pages > D.bookPages)
            {
                D.bookPages = pages;
                MagicController.Instance.MarkDirty();
                p.Message(MessageHud.MessageType.Center,
                    Lang.T("В Гальдрабоке проступили новые страницы", "New pages have surfaced in the Galdrabók"), 0, null);
            }
        }
    }
}
