/*
 * The first class plays the rune tree through scripted clicks and checks what is printed and
 * saved; the second calls Progression directly, as the tree's buttons do, in a game booted in this
 * process. Prices follow one pattern: the n-th rank of a stat costs its tier's base times n,
 * doubled off the native element, and a word opens for knowledge only after nine ranks in the word
 * before it. In-process tests quit in finally so a failed assert does not leave the game running
 * for the next test of the collection.
 */
using System.IO;
using Xunit;

namespace Galdr.Tests
{
    public class ProgressionTests
    {
        // J4: the tree's chooser binds the native element: its first word opens with the pack's starter
        // word, goes into the loadout, and Hugin says so.
        [Fact]
        public void ChooseNativeElement()
        {
            string game = Play.NewGame();
            string o = Play.Run("key K; click Fire; click Choose; screen", game);
            Assert.Contains("hugin: Element: Your element is chosen. «Firebolt» already answers to the word «fire»", o);
            Assert.Contains("text: <color=#ED853D>Fire</color><color=#A89C85> — native element</color>", o);
            Assert.Contains("text: in the loadout · 1/4", o);
            // Choosing Fire saves native=0 and puts Fire's first word, 0_1, into the saved
            // loadout.
            string save = File.ReadAllText(Path.Combine(game, "game/BepInEx/config/Galdr/Bjorn.txt"));
            Assert.Contains("native=0\n", save);
            Assert.Contains("loadout=0_1\n", save);
            Assert.Contains("spell=0_1|1|0,0,0|", save);
        }

        // J5: the next word waits for ranks in the one before; once they are bought it opens for its price.
        [Fact]
        public void UnlockWord()
        {
            // The nine rank clicks each take the first button of that price and raise Firebolt's
            // three stats to rank 3 at 8, 16 and 24: 3 × (8 + 16 + 24) = 144 spent.
            string o = Play.Run("console devcommands; console galdr knowledge 500; key K; click Fire; click Choose; click Ignite; screen; click Unlock; "
                + "click Firebolt; click 8; click 16; click 8; click 16; click 8; click 16; click 24; click 24; click 24; "
                + "click Ignite; screen; click Unlock; screen");
            Assert.Contains("text: Firebolt\ntext: 0/9\n", o);
            Assert.Contains("no button \"Unlock\"", o);
            // 500 − 144 = 356 against Ignite's price of 60; after unlocking, 356 − 60 = 296.
            Assert.Contains("text: 356/60", o);
            Assert.Contains("message: Unlock: New spell - Ignite", o);
            Assert.Contains("hugin: Charm: With the second tier", o);
            Assert.Contains("text: 296\ntext: Knowledge", o);
            Assert.Contains("text: not in the loadout · 1/4", o);
        }

        // J6: a rank costs the tier's base times the rank, twice that off the native element; core ranks the same.
        [Fact]
        public void BuyRanks()
        {
            // One Firebolt rank at 8 leaves 492 against Spark's opening price of 120; opening
            // leaves 372, and Spark's first rank, 8 doubled off the native element, leaves 356.
            string o = Play.Run("console devcommands; console galdr knowledge 500; config Threshold = 0; key K; click Fire; click Choose; "
                + "click 8; click Spark; screen; click Unlock; click 16; screen; click Core; click 10; click 20; screen");
            Assert.Contains("text: 492/120", o);
            Assert.Contains("text: 356\ntext: Knowledge", o);
            // That stat's next rank costs 16 × 2 = 32; the other two still cost 16.
            Assert.Contains("button: [  32]\nbutton: [  16]\nbutton: [  16]", o);
            Assert.Contains("text: 326\ntext: Knowledge", o);
            Assert.Contains("text: Mana <color=orange>76</color>", o);
            // Two core ranks at 10 and 20 leave 326, and that core stat's third rank now costs 10
            // × 3 = 30.
            Assert.Contains("button: [  30]\nbutton: [  10]\nbutton: [  10]", o);
        }

        // J7: Reset on the core page needs the altar and ten greydwarf eyes; it takes them and gives the ranks back.
        [Fact]
        public void RespecAtAltar()
        {
            string o = Play.Run("console devcommands; console galdr knowledge 100; key K; click Fire; click Choose; click 8; click 16; click Core; click 10; "
                + "click Reset; build galdr_runealtar; wait 0.5; click Reset; give GreydwarfEye 4; wait 0.5; screen; click Reset; wait 0.5; screen; inventory");
            // The refund is 8 + 16 for two Firebolt ranks plus 10 for the core rank.
            Assert.Contains("text: +34 Knowledge\ntext: Greydwarf eye\ntext: 10/10", o);
            // Two Reset clicks find no button: the one before the altar is built and the one made
            // before the eyes are given.
            Assert.Equal(2, o.Split("no button \"Reset\"").Length - 1);
            Assert.Contains("message: TopLeft: +34 Knowledge", o);
            Assert.Contains("text: 100\ntext: Knowledge", o);
            Assert.Contains("text: 0 / 30", o);
            // Only the inventory printed after the refund is searched, and it must hold no
            // greydwarf eyes, so Reset consumed them.
            Assert.DoesNotContain("GreydwarfEye (", o.Substring(o.LastIndexOf("message: TopLeft: +34")));
        }

        // J8: a word goes into a free slot anywhere, out only at the altar; presets switch at the altar; the charm
        // comes worn with the second word and is taken off and put on.
        [Fact]
        public void LoadoutPresetsAndCharm()
        {
            // Preset 2 is clicked once away from the altar, where the button is missing, and again
            // once the altar is built.
            string o = Play.Run("console devcommands; console galdr knowledge 500; config Threshold = 0; key K; click Fire; click Choose; "
                + "click Ignite; click Unlock; click Add; click Take out; click Charm of Fire; screen; click Take off; click Put on; "
                + "click Loadout; click Preset 2; build galdr_runealtar; wait 0.5; click Preset 2; click Ignite; click Take out; "
                + "click Loadout; click Preset 1; screen");
            Assert.Contains("message: TopLeft: «Ignite» added to the loadout (2/4)", o);
            Assert.Contains("clicked Take out\nmessage: TopLeft: Only at the rune altar", o);
            Assert.Contains("text: worn", o);
            Assert.Contains("message: TopLeft: Charm taken off", o);
            Assert.Contains("message: TopLeft: Charm worn: Charm of Fire", o);
            Assert.Contains("no button \"Preset 2\"", o);
            Assert.Contains("message: TopLeft: Preset 2: 2/4 words", o);
            Assert.Contains("message: TopLeft: «Ignite» taken out of the loadout", o);
            Assert.Contains("message: TopLeft: Preset 1: 2/4 words", o);
            Assert.Contains("button: [◆ Preset 1]", o);
        }
    }

    // The rules behind the tree's buttons, called as the buttons call them (the example run in this process).
    [Collection("InProcess")]
    public class ProgressionRuleTests
    {
        /// <summary>
        /// Lightning's first word serves as the off-native case throughout.
        /// </summary>
        static readonly SpellDef Fire1 = SpellDefs.Get(Element.Fire, 1), Fire2 = SpellDefs.Get(Element.Fire, 2),
            Fire3 = SpellDefs.Get(Element.Fire, 3), Spark = SpellDefs.Get(Element.Lightning, 1);

        [Fact]
        public void OpenCostsAndBlockers()
        {
            var h = Play.Boot();
            try
            {
                var d = MagicController.Instance.Data;
                Assert.Equal("Choose your native element first", Progression.OpenBlocker(Fire1));
                Progression.ChooseNative(Element.Fire);
                // A second choice is ignored: native stays 0, Fire, and Fire's first word is
                // already open.
                Progression.ChooseNative(Element.Ice);
                Assert.Equal(0, d.native);
                Assert.Equal("Already unlocked", Progression.OpenBlocker(Fire1));
                // Spark, a first word like Firebolt, costs 120 because it is off the native
                // element, as much as Fire's third tier.
                Assert.Equal(new[] { 0, 60, 120, 120, 700 }, new[] { Progression.OpenCost(Fire1), Progression.OpenCost(Fire2),
                    Progression.OpenCost(Fire3), Progression.OpenCost(Spark), Progression.OpenCost(SpellDefs.Hybrid(0)) });
                // Firebolt's base 8 doubles to 16 for Spark; Fire's third tier has base 12,
                // doubled to 24 for Ice's.
                Assert.Equal(new[] { 8, 16, 12, 24, 35 }, new[] { Progression.RankCost(Fire1, 0), Progression.RankCost(Spark, 0),
                    Progression.RankCost(Fire3, 0), Progression.RankCost(SpellDefs.Get(Element.Ice, 3), 0), Progression.RankCost(SpellDefs.Hybrid(1), 0) });
                Assert.Equal("Needs 9/30 ranks in your native «Firebolt»", Progression.OpenBlocker(Spark));
                Assert.Equal("Needs 9/30 ranks in «Firebolt»", Progression.OpenBlocker(Fire2));
                Assert.Equal("Requires defeating: The Elder", Progression.OpenBlocker(Fire3));

                d.knowledge = 7;
                Assert.False(Progression.TryBuyRank(Fire1, 0));
                d.knowledge = 1000;
                // i % 3 cycles through the three stats, so nine buys take each to rank 3: 3 × (8 +
                // 16 + 24) = 144, leaving 856.
                for (int i = 0; i < 9; i++) Assert.True(Progression.TryBuyRank(Fire1, i % 3));
                Assert.Equal(1000 - 3 * (8 + 16 + 24), d.knowledge);
                Assert.Null(Progression.OpenBlocker(Spark));
                d.knowledge = 119;
                // With 119 of 120 the open fails and takes nothing.
                Assert.False(Progression.TryOpen(Spark));
                Assert.Equal(119, d.knowledge);
                d.knowledge = 1000;
                Assert.True(Progression.TryOpen(Spark));
                Assert.True(Progression.TryOpen(Fire2));
                // Spark costs 120 and Ignite 60, 180 out of the reset 1000.
                Assert.Equal(1000 - 120 - 60, d.knowledge);
                Assert.Equal("Requires defeating: The Elder", Progression.OpenBlocker(Fire3));
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                // Once The Elder's key is set, the blocker left is the ranks in Ignite.
                Assert.Equal("Needs 9/30 ranks in «Ignite»", Progression.OpenBlocker(Fire3));

                Assert.True(Progression.TryBuyCore(1));
                Assert.True(Progression.TryBuyCore(1));
                // Two core buys at 10 and 20 make the third cost 30.
                Assert.Equal(30, Progression.CoreCost(1));
                d.Get(Spark.Id, false).ranks[2] = 10;
                // Ranks written straight into the data still count: at ten a stat takes no more,
                // and the refund below includes these unpaid ranks.
                Assert.False(Progression.TryBuyRank(Spark, 2));
                // Back: 3 × (8+16+24) for Firebolt, 16 × (1+...+10) for Spark's cooldown, 10 + 20 for the core.
                Assert.Equal(144 + 880 + 30, Progression.RefundValue());
            }
            finally { h.Run("quit"); }
        }

        [Fact]
        public void LoadoutAndCharmRules()
        {
            var h = Play.Boot();
            try
            {
                var d = MagicController.Instance.Data;
                Progression.ChooseNative(Element.Fire);
                // The other elements' first words are unlocked directly, without paying.
                foreach (var e in new[] { Element.Lightning, Element.Ice, Element.Dark, Element.Life }) d.Get(SpellDefs.Get(e, 1).Id, true).unlocked = true;
                var life = SpellDefs.Get(Element.Life, 1);
                Assert.True(Progression.ToggleLoadout(Spark));
                // Taking a word out needs the altar, so the second toggle fails.
                Assert.False(Progression.ToggleLoadout(Spark));
                Assert.True(Progression.ToggleLoadout(SpellDefs.Get(Element.Ice, 1)));
                Assert.True(Progression.ToggleLoadout(SpellDefs.Get(Element.Dark, 1)));
                // Firebolt, Spark, Ice and Dark fill all four slots, so Mend cannot go in and
                // AutoAdd only reports that.
                Assert.False(Progression.ToggleLoadout(life));
                Progression.AutoAdd(life);
                // Messages raised by the direct calls appear in the output of the next Run.
                string said = h.Run("wait 0.1");
                Assert.Contains("«Spark» added to the loadout (2/4)", said);
                Assert.Contains("Only at the rune altar", said);
                Assert.Contains("«Mend» is bound, but your loadout is full (4 words). Make room at the rune altar.", said);
                Assert.Contains("hugin: Loadout: You can carry only 4 words at once", said);

                Assert.False(Progression.SwitchPreset(1));
                h.Run("build galdr_runealtar");
                h.Run("wait 0.5");
                Assert.True(Progression.SwitchPreset(1));
                // The new preset starts with the same four words, so it is full too.
                Assert.False(Progression.ToggleLoadout(life));
                Assert.Contains("The loadout is full (4 words)", h.Run("wait 0.1"));
                Assert.True(Progression.ToggleLoadout(Spark));
                Assert.True(Progression.ToggleLoadout(life));
                Assert.Equal(new[] { "0_1", "2_1", "3_1", "4_1" }, Progression.Loadout());
                Assert.True(Progression.SwitchPreset(0));
                // Preset 1 still holds the original words, and switching to the preset already
                // active returns false.
                Assert.Equal(new[] { "0_1", "1_1", "2_1", "3_1" }, Progression.Loadout());
                Assert.False(Progression.SwitchPreset(0));

                var charm = SpellDefs.Get(Element.Fire, 0);
                Progression.SetPassive(charm);
                // The Fire charm cannot be worn before Fire's second word is open.
                Assert.Equal("", d.passive);
                d.knowledge = 100;
                d.Get(Fire1.Id, false).ranks[0] = 9;
                // Nine ranks all in one stat meet the 9/30 requirement, and opening Ignite puts
                // the charm on.
                Assert.True(Progression.TryOpen(Fire2));
                Assert.True(Progression.IsWorn(charm));
                Progression.SetPassive(Fire2);
                // Setting a word that is not a charm leaves the charm worn, while setting the worn
                // charm again takes it off.
                Assert.True(Progression.IsWorn(charm));
                Progression.SetPassive(charm);
                Assert.Equal("", d.passive);
            }
            finally { h.Run("quit"); }
        }
    }
}
