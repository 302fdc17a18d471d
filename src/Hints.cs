/*
 * Shows one-time Hugin hints and warnings to the local player; Tick must be called repeatedly and
 * does the work at most every 3 seconds. A new local player restarts the join clock that every
 * timed gate measures from. Warnings about missing or outdated language packs come first, then the
 * welcome hints, then gameplay hints, which also wait 90 seconds after joining and 150 seconds
 * after the last MarkShown. Gameplay hints are tried in a fixed priority order and at most one is
 * shown per check.
 */
using UnityEngine;

namespace Galdr
{
    public static class Hints
    {
        /// <summary>
        /// Starts far in the past, so the gap never holds back the first hint.
        /// </summary>
        static float _lastShown = -9999f;
        const float Gap = 150f;
        /// <summary>
        /// Records that a hint was just shown, so the next one waits for the gap.
        /// </summary>
        public static void MarkShown()
        {
            _lastShown = Time.time;
        }
        static float _joinedAt = -1f;
        const float AfterJoin = 90f;
        static float _next;
        static Player _for;
        static bool _warnedNoPack;
        static bool _warnedOldPack;
        /// <summary>
        /// Null while there is no MagicController, and then Tick does nothing.
        /// </summary>
        static PlayerMagicData D
        {
            get
            {
                return MagicController.Instance == null ? null
                    : MagicController.Instance.Data;
            }
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || D == null)
            {
                return;
            }
            // A different Player object, such as after rejoining, resets the join time.
            if (p != _for)
            {
                _for = p;
                _joinedAt = Time.time;
            }
            // Staves.Tick runs on every call, before the 3-second throttle.
            Staves.Tick(p);
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 3f;
            // The book check runs before the pack checks, so it still works when no pack is
            // installed.
            CheckBookPages(p);
            if (Lang.Packs.Count == 0)
            {
                if (!_warnedNoPack && Time.time - _joinedAt > 10f)
                {
                    _warnedNoPack = true;
                    p.Message(MessageHud.MessageType.Center,
                        "Galdr: no language pack found. Install or update Galdr_VoiceEN or Galdr_VoiceRU.", 0, null);
                }
                // Without a pack, no further hints are tried; the warning itself waits 10 seconds
                // after joining and appears once.
                return;
            }
            if (!_warnedOldPack && Time.time - _joinedAt > 12f && Lang.Outdated(Lang.Ui))
            {
                _warnedOldPack = true;
                Plugin.Log.LogWarning("Language pack " + Lang.Ui.Code + " " + Lang.Ui.Version
                    + " is older than Galdr " + Plugin.Version + ": update Galdr_VoiceEN / Galdr_VoiceRU");
                p.Message(MessageHud.MessageType.Center, Lang.T("hints.pack_outdated"), 0, null);
            }
            // Welcome hints: no voice language installed, then the first start.
            if (!Progression.Seen("galdr_novoice")
                && Time.time - _joinedAt > 20f
                && VoiceLang.NoneInstalled
                && !MagicController.Instance.UiOpen && !BookWindow.IsOpen
                && Progression.Hugin("galdr_novoice", Lang.T("hints.voice"), Lang.T("hints.the_runes_cannot_hear_you")))
            {
                return;
            }

            // D.native below zero is treated here as no native element; this hint waits for the
            // player to be alive and the voice check above to pass.
            if (D.native < 0 && !Progression.Seen("galdr_start")
                && Time.time - _joinedAt > 15f && !p.IsDead()
                && !MagicController.Instance.UiOpen && !BookWindow.IsOpen
                && !VoiceLang.NoneInstalled)
            {
                // The hint names the right-stick combo when a gamepad is active, otherwise the
                // configured tree key.
                if (Progression.Hugin("galdr_start", Lang.T("hints.start_title"), Lang.F("hints.start", Pad.Active
                        ? Pad.Combo("JoyRStick")
                        : BookText.Key(GaldrConfig.TreeKey.Value))))
                {
                    return;
                }
            }
            // From here on, each hint needs a native element, a living player, 90 seconds since
            // joining and 150 seconds since the last shown hint.
            if (D.native < 0 || p.IsDead() || Time.time - _joinedAt < AfterJoin
                || Time.time - _lastShown < Gap)
            {
                return;
            }
            if (MagicController.Instance.UiOpen || BookWindow.IsOpen)
            {
                return;
            }
            // Each hint is skipped once seen; if Hugin returns false, the next hint in the list is
            // tried on the same check.
            if (!Progression.Seen("galdr_pad") && Pad.Active && Progression.Hugin("galdr_pad", Lang.T("pad.hint_title"), Pad.Scheme()))
            {
                return;
            }
            if (!Progression.Seen("galdr_runefoe") && RuneFoeNear(p)
                && Progression.Hugin("galdr_runefoe", Lang.T("hints.rune_wise_foes"), Lang.T("hints.beware_some_creatures_of_this")))
            {
                return;
            }
            if (!Progression.Seen("galdr_trophy") && HasTrophy(p)
                && Progression.Hugin("galdr_trophy", Lang.T("hints.trophies"), Lang.T("hints.trophies_may_be_laid_upon")))
            {
                return;
            }
            if (!Progression.Seen("galdr_wet") && Conditions.PlayerWet
                && Progression.Hugin("galdr_wet", Lang.T("hints.wet"), Lang.T("hints.you_are_wet_fire_weakens")))
            {
                return;
            }
            if (!Progression.Seen("galdr_heavy") && ArmorSets.HeavyForeign(p) > 0
                && Progression.Hugin("galdr_heavy", Lang.T("hints.heavy_iron"), Lang.T("hints.heavy_armor_foreign_to_your")))
            {
                return;
            }
            // Needs tier 2 or higher in the native element, and a weather multiplier for its first
            // spell that differs from 1 by more than 0.01.
            if (!Progression.Seen("galdr_weather") && Progression.TopTier((Element)D.native) >= 2
                && Mathf.Abs(Conditions.EnvMult(SpellDefs.Get((Element)D.native, 1)) - 1f) > 0.01f
                && Progression.Hugin("galdr_weather", Lang.T("hints.weather"), Lang.T("hints.the_elements_feel_the_weather")))
            {
                return;
            }
            if (!Progression.Seen("galdr_trick") && HasTrick(p)
                && Progression.Hugin("galdr_trick", Lang.T("hints.technique"), Lang.T("hints.you_have_found_a_scrap")))
            {
                return;
            }
            // Unlike the others, this branch returns whatever Hugin answers.
            if (!Progression.Seen("galdr_focus") && Progression.BossesDefeated() >= 1f)
            {
                Progression.Hugin("galdr_focus", Lang.T("hints.focus"), Lang.T("hints.a_forsaken_has_fallen_and"));
                return;
            }
        }

        /// <summary>
        /// Compares squared distances: true for any live rune foe with Type above 0 within 30
        /// metres.
        /// </summary>
        static bool RuneFoeNear(Player p)
        {
            foreach (var r in RuneFoe.Live)
            {
                if (r != null && r.Type > 0
                    && (r.transform.position - p.transform.position).sqrMagnitude < 30f * 30f)
                {
                    return true;
                }
            }
            return false;
        }

        static bool HasTrophy(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it != null && it.m_shared != null
                    && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    return true;
                }
            }
            return false;
        }

        static bool HasTrick(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // ManaFoods.Of is given every item, including null entries, and the hint counts
                // only items it returns a Trick definition for.
                ManaFoods.Def food = ManaFoods.Of(it);
                if (food != null && food.Kind == ManaFoods.Kind.Trick)
                {
                    return true;
                }
            }
            return false;
        }

        static float _nextPages;
        /// <summary>
        /// Whoever has read the guide book is told when it has more pages than
        /// when they last held it; the page count is recorded silently the first
        /// time, so only an actual gain produces a message.
        /// </summary>
        static void CheckBookPages(Player p)
        {
            // Has its own 10-second throttle on top of Tick's 3 seconds.
            if (Time.time < _nextPages)
            {
                return;
            }
            _nextPages = Time.time + 10f;
            if (!GuideBook.HasRead(p))
            {
                return;
            }
            int now = BookText.Pages().Count;
            // A stored count of zero or less is treated as never recorded.
            if (D.bookPages <= 0)
            {
                D.bookPages = now;
                MagicController.Instance.MarkDirty();
                return;
            }
            if (now > D.bookPages)
            {
                D.bookPages = now;
                MagicController.Instance.MarkDirty();
                p.Message(MessageHud.MessageType.Center,
                    Lang.T("hints.new_pages_have_surfaced_in"), 0, null);
            }
        }
    }
}
