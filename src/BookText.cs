using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Galdr
{
    // The contents of the tome.
    public static class BookText
    {
        /// <summary>
        /// These are passed as format arguments, so the localized strings place their own
        /// highlights.
        /// </summary>
        const string Red = "<color=#6b1d0c>", End = "</color>";

        // What the active binding calls things.
        public static string Key(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse3: return Lang.T("booktext.the_back_side_mouse_button");
                case KeyCode.Mouse4: return Lang.T("booktext.the_front_side_mouse_button");
                case KeyCode.Mouse2: return Lang.T("booktext.the_mouse_wheel");
                // Every key except the three mouse buttons is named by the settings window.
                default: return Lang.F("booktext.key_n", SettingsWindow.KeyName(k));
            }
        }

        // Boss of each tier: the server's choice if there is one, otherwise what the lists draw, so what
        // it says and what happens can't disagree.
        static string Boss(int tier)
        {
            // A missing gate entry or an empty setting yields null, and callers substitute their
            // fallback text.
            string b = GaldrConfig.BossGate[tier]?.Value ?? "";
            return string.IsNullOrEmpty(b) ? null : Progression.BossName(b);
        }

        // What the learned path is. The four others exist because at least one of them is begun.
        static string Lore(Element e)
        {
            switch (e)
            {
                case Element.Fire: return Lang.T("booktext.fire_bites_it_is_the");
                case Element.Lightning: return Lang.T("booktext.lightning_is_swift_it_strikes");
                case Element.Ice: return Lang.T("booktext.ice_rarely_kills_but_a");
                case Element.Dark: return Lang.T("booktext.i_have_no_love_for");
                default: return Lang.T("booktext.life_heals_if_you_do");
            }
        }

        static string Roman(int t)
        {
            // Any value outside 1 to 4 reads as V, 0 and 6 included.
            switch (t) { case 1: return "I"; case 2: return "II"; case 3: return "III"; case 4: return "IV"; default: return "V"; }
        }

        // The ones belonging to a path whose boss hasn't fallen are mine to gauge: Ashlands and Deep
        // North arrive together, with the first of those two.
        static readonly Tx[] Foods = {
            new Tx("booktext.meadows_dandelion_brew_candied_raspberries"),
            new Tx("booktext.black_forest_seer_s_stew"),
            new Tx("booktext.swamp_blood_infusion_turnip_pottage"),
            new Tx("booktext.mountain_frost_mead_iced_cream"),
            new Tx("booktext.plains_bread_of_visions_cloudberry"),
            new Tx("booktext.mistlands_mist_soup"),
            new Tx("booktext.ashlands_food"),
            new Tx("booktext.deepnorth_food")
        };
        // Null for the first six: each asks of the boss of its own tier.
        static readonly string[] FoodIds = {null, null, null, null, null, null, "GaldrFood_Ashlands", "GaldrFood_DeepNorth"};

        static string FoodLines()
        {
            // Two foods always show, plus one per boss defeated, up to all eight: 0 bosses give 2
            // and 3 bosses give 5. A fractional count is floored.
            int open = Mathf.Clamp(Mathf.FloorToInt(Progression.BossesDefeated()) + 2, 2, Foods.Length);
            StringBuilder sb = new StringBuilder();
            for (int t = 0; t < open; t++)
            {
                // Only the two late foods are looked up; the others are listed unconditionally.
                var d = FoodIds[t] != null ? ManaFoods.Get(FoodIds[t]) : null;
                // A path of one's own on a game that has none, if the pack could not be read.
                if (FoodIds[t] != null && (d == null || d.Prefab == null)) continue;
                sb.Append(Foods[t]).Append('\n');
            }
            // The closing line appears only while some foods are still locked. A food skipped
            // above does not trigger it.
            if (open < Foods.Length) sb.Append(Lang.T("booktext.i_will_write_of_the"));
            return sb.ToString();
        }

        public class Page
        {
            /// <summary>
            /// Marks.ByPage is keyed on this, so changing a page's key moves or drops its drawings.
            /// </summary>
            public string Key;          // of the Localization file: the element's name can change
            public string Title;
            public string Body;
            public bool Frontispiece;   // the page without writing: the book's face-plate, not a page of text
            public bool Small;          // for said in smaller print, taking it by surprise
        }

        public static List<Page> Pages()
        {
            // With a pad, the controller combo is shown in place of the bound key.
            string cast = Pad.Active ? Pad.Combo("JoyButtonY") : Key(GaldrConfig.CastKey.Value);
            string tree = Pad.Active ? Pad.Combo("JoyRStick") : GaldrConfig.TreeKey.Value.ToString();

            int respec = Mathf.RoundToInt(GaldrConfig.RespecAmount.Value);
            // Before the game's localization exists, a stock item name replaces the configured
            // one.
            string respecItem = Localization.instance != null
                ? Localization.instance.Localize(GaldrConfig.RespecItem.Value).ToLowerInvariant() : Lang.T("booktext.greydwarf_eye");
            string fallback = Lang.T("booktext.a_strong_foe");
            string hybrid = Boss(6);

            // What the book describes is what the player has learned, not what the config says: a page what
            // someone can't reach in play is worse than not writing it.
            MagicController mc = MagicController.Instance;
            // -1 when there is no controller or save data yet; top then stays 0.
            int native = mc != null && mc.Data != null ? mc.Data.native : -1;
            int top = native >= 0 ? Progression.TopTier((Element)native) : 0;
            // third needs tier 2 of the native element and highest needs tier 4. twoElements also
            // opens after one boss, even without tier 3.
            bool third = top >= 2, twoElements = top >= 3 || Progression.BossesDefeated() >= 1f, highest = top >= 4;
            List<Page> p = new List<Page>();

            // The book opens to a plate with nothing on it, not a title page.
            p.Add(new Page { Frontispiece = true });

            p.Add(new Page { Key = "booktext.the_word", Title = Lang.T("booktext.the_word"), Body = Lang.F("booktext.the_staff_has_nothing_to", Red, End) });
            p.Add(new Page { Key = "booktext.how_to_cast", Title = Lang.T("booktext.how_to_cast"), Body = Lang.F("booktext.hold_and_speak_the_word", Red, cast, End, tree, Pad.Active && Pad.CursorEnabled ? Pad.Name("JoyButtonY") : Key(GaldrConfig.CastKey.Value)) });

            if (Pad.Active)
                p.Add(new Page { Key = "booktext.pad_title", Title = Lang.T("booktext.pad_title"), Body = Lang.F("booktext.pad_body", Red, End, Pad.Scheme() + (Pad.CursorEnabled ? "\n\n" + Pad.WindowScheme() : "")) });

            if (GaldrConfig.Loudness.Value || GaldrConfig.QuickCast.Value)
                p.Add(new Page { Key = "booktext.loud_title", Title = Lang.T("booktext.loud_title"), Body = Lang.F("booktext.loud_body", Red, End, Key(GaldrConfig.CastKey.Value)) });
            p.Add(new Page { Key = "treewindow.knowledge", Title = Lang.T("treewindow.knowledge"), Body =
                Lang.F("booktext.it_is_not_years_that", Red, End, respecItem, respec) });

            p.Add(new Page { Key = "booktext.the_circle", Title = Lang.T("booktext.the_circle"), Body = Lang.F("booktext.there_are_five_elements_fire", Red, End, Progression.Threshold) });
            p.Add(new Page { Key = "booktext.roles_title", Title = Lang.T("booktext.roles_title"), Body = Lang.F("booktext.roles_body", Red, End) });

            if (third)
            {
                p.Add(new Page { Key = "booktext.higher_tiers", Title = Lang.T("booktext.higher_tiers"), Body =
                    Lang.F("booktext.the_third_tier_will_not", Red, Boss(3) ?? fallback, End, Boss(4) ?? fallback, Boss(5) ?? fallback,
                        hybrid != null ? Lang.F("booktext.hybrid_boss", hybrid) : "") });
            }

            p.Add(new Page { Key = "progression.mana", Title = Lang.T("progression.mana"), Small = true, Body =
                Lang.T("booktext.magic_draws_its_strength_from") + FoodLines()
                + Lang.F("booktext.the_brew_and_the_raspberries", Red, End)});

            p.Add(new Page { Key = "booktext.the_altar", Title = Lang.T("booktext.the_altar"), Body = Lang.T("booktext.the_rune_altar_is_built") });
            if (third) p.Add(new Page { Key = "booktext.armor_and_charms", Title = Lang.T("booktext.armor_and_charms"), Small = true, Body =
                Lang.F("booktext.armor_helps_too_if_it", Red, End) });
            if (third) p.Add(new Page { Key = "booktext.elements_together", Title = Lang.T("booktext.elements_together"), Body =
                Lang.F("booktext.the_elements_leave_a_mark", Red, End) });

            // Only once it's switched on: a description of something the player doesn't see is a
            // contradiction, and a player who reads it can take it as a fault.
            if (GaldrConfig.WeaponRunes.Value && WeaponRunes.AnyUnlocked())
                p.Add(new Page { Key = "booktext.rune_title", Title = Lang.T("booktext.rune_title"), Small = true, Body =
                    Lang.F("booktext.rune_body", Red, End, cast,
                        Mathf.RoundToInt(GaldrConfig.RuneHits.Value), Mathf.RoundToInt(GaldrConfig.RuneMana.Value), Lang.Plural(Mathf.RoundToInt(GaldrConfig.RuneHits.Value), "plural.blows"), Lang.F("fmt.seconds", Mathf.RoundToInt(GaldrConfig.RuneSeconds.Value)),
                        // In quick-cast, out of it: imbued deliberately with something unbound would be
                        // a quirk of a binding, not an instruction.
                        !GaldrConfig.QuickCast.Value ? "" : " " + (Pad.Active ? Lang.F("booktext.rune_pad", Pad.Combo("JoyButtonA")) : Lang.F("booktext.rune_keys", Key(GaldrConfig.CastKey.Value)))) });
            if (twoElements) p.Add(new Page { Key = "booktext.weather_and_gear", Title = Lang.T("booktext.weather_and_gear"), Small = true, Body =
                Lang.F("booktext.the_elements_do_not_live", Red, End) });
            p.Add(new Page { Key = "booktext.from_the_diary", Title = Lang.T("booktext.from_the_diary"), Body = Lang.T("booktext.the_valkyries_brought_us_to") });

            // The element's summary: its words, and its Rune. Enough for what it calls for to be told apart.
            foreach (Element e in SpellDefs.Ring)
            {
                // With no native element, every element in the ring is listed.
                if (native >= 0 && !Progression.ElementKnown(e)) continue;

                StringBuilder sb = new StringBuilder();
                sb.Append("<i>").Append(Lore(e)).Append("</i>\n\n");
                bool hidden = false;
                for (int t = 1; t <= 5; t++)
                {
                    SpellDef d = SpellDefs.Get(e, t);
                    if (d == null) continue;
                    // The two named blindly are told as a place: unnamed until one of them has been taken
                    // to name it, and unexplained until the boss falls that asks it where that one puts its strength.
                    if (native < 0 ? t > 1 : !Progression.Visible(d))
                    {
                        hidden = true;
                        continue;
                    }
                    sb.Append(Red).Append(Roman(t)).Append(". ").Append(d.Name).Append(End).Append('\n').Append(d.Desc).Append("\n\n");
                }
                // Tier 0 holds the charm, which is shown only once a native element exists.
                SpellDef charm = SpellDefs.Get(e, 0);
                if (charm != null && native >= 0 && Progression.Visible(charm))
                    sb.Append(Red).Append(Lang.T("progression.charm")).Append(End).Append('\n').Append(charm.Desc).Append("\n\n");
                if (hidden) sb.Append(Lang.T("booktext.the_next_pages_are_stuck"));

                // Of these keys, only element_0 has marks in Marks.ByPage.
                p.Add(new Page { Key = "element_" + (int)e, Title = SpellDefs.ElementName(e), Body = sb.ToString().TrimEnd(), Small = true });
            }

            // Blended Magic: a marked-only page, beyond the five.
            StringBuilder h = new StringBuilder();
            h.Append(Lang.T("booktext.spells_of_two_elements_costly"));
            // Built every time, but the page is added only at the highest tier.
            for (int i = 0; i < 5; i++)
            {
                SpellDef d = SpellDefs.Hybrid(i);
                if (d == null) continue;
                h.Append(Red).Append(d.Name).Append(End).Append(" <size=85%>(")
                    .Append(Lang.F("booktext.hybrid_line", SpellDefs.ElementName(d.HybA).ToLowerInvariant(), SpellDefs.ElementName(d.HybB).ToLowerInvariant())).Append(")</size>\n")
                    .Append(d.Desc).Append("\n\n");
            }
            if (highest) p.Add(new Page { Key = "booktext.two_elements", Title = Lang.T("booktext.two_elements"), Body = h.ToString().TrimEnd() });

            Page ch = Chronicle.Page();
            if (ch != null) p.Add(ch);

            p.Add(new Page { Key = "booktext.last_words", Title = Lang.T("booktext.last_words"), Body =
                Lang.F("booktext.do_not_shout_your_words", tree) });

            // The hand-drawn marks go beside a sign, onto the empty leaf (or under the words). A leaf left
            // behind by the lines would tell against them, so those pair up: odd, one blank leaf.
            if (p.Count % 2 == 1) p.Add(new Page { Title = null, Body = "" });

            // The count is even by now: 13 pages become 14 through the filler leaf. The filler has
            // no Key, so Obstacles and Misses skip it, while Draw looks it up under "" and gives
            // it the last-leaf marks.
            return p;
        }
    }
}
