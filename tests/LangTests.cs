/*
 * The first class drives the game by script and checks how the interface language relabels open
 * windows, when Hugin's tips and book news are said, and the warning for an outdated pack. The
 * second calls Lang and VoiceLang directly in this process: it loads a pack written to disk,
 * switches the setting and reads texts, formats and plural forms, then reloads so the static state
 * goes back.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace Galdr.Tests
{
    public class LangTests
    {
        /// <summary>
        /// Index 0 is the output before the first dump, so n counts screen commands from 1.
        /// </summary>
        static string Screen(string o, int n) => o.Split("status:")[n];

        // J3: switching the interface language relabels the open rune tree and the open settings window; auto
        // follows the game's language.
        [Fact]
        public void LanguageSettingRelabelsWindows()
        {
            string o = Play.Run("key K tap; screen; config Язык = ru; wait 0.2; screen; click Голос и кнопки; screen; config Язык = en; wait 0.2; screen");
            Assert.Contains("button: [Voice & keys]", Screen(o, 1));
            Assert.Contains("button: [Fire Burns, blasts, scatters]", Screen(o, 1));
            Assert.Contains("button: [Голос и кнопки]", Screen(o, 2));
            Assert.Contains("button: [Огонь Жжёт, взрывает, раскидывает]", Screen(o, 2));
            // No English "Fire" may remain anywhere in the second dump, so the whole open tree has
            // been relabelled.
            Assert.DoesNotContain("Fire", Screen(o, 2));
            Assert.Contains("text: Строгость", Screen(o, 3));
            Assert.Contains("text: Strictness", Screen(o, 4));
            Assert.DoesNotContain("Строгость", Screen(o, 4));
            // Started at the main menu with the game in Russian, the menu button is Russian before
            // the setting changes and English after.
            o = Play.Run("screen; config Язык = en; wait 1; screen", args: "--menu --game-lang Russian");
            Assert.Contains("button: [Гальдр]", Screen(o, 1));
            Assert.Contains("button: [Galdr]", Screen(o, 2));
        }

        // J39: Hugin's tips come once per character (also after a restart); the new pages of a read
        // book are told.
        [Fact]
        public void TipsOnceAndNewPages()
        {
            string game = Play.NewGame();
            string o = Play.Run("console devcommands; console galdr book; key Escape tap; wait 15; console setkey defeated_eikthyr; wait 12", game);
            Assert.Contains("hugin: First steps: Press the K key", o);
            Assert.Contains("message: Center: New pages have surfaced in the Galdrabók", o);
            // The second run reuses the same game folder, so no tip may repeat after the restart.
            o = Play.Run("wait 17", game);
            Assert.DoesNotContain("hugin:", o);
        }

        // J39: an installed pack of the interface language written for an older Galdr is warned about.
        [Fact]
        public void OutdatedPackIsWarned()
        {
            string game = Play.NewGame(), g = Path.Combine(game, "game/BepInEx");
            Directory.CreateDirectory(Path.Combine(g, "plugins/Galdr_VoiceRU"));
            Directory.CreateDirectory(Path.Combine(g, "config"));
            // The pack declares ru 0.9.0 and the settings file picks ru, so the older pack is both
            // logged and shown on screen in Russian.
            File.WriteAllText(Path.Combine(g, "plugins/Galdr_VoiceRU/lang.txt"), "code = ru\nversion = 0.9.0\n");
            File.WriteAllText(Path.Combine(g, "config/com.galdr.voicemagic.cfg"), "[0. Язык (Language)]\nЯзык = ru\n");
            string o = Play.Run("wait 13", game);
            Assert.Contains("Language packs: en 1.0.0 +844 [model], ru 0.9.0 +840", o);
            Assert.Contains("Language pack ru 0.9.0 is older than Galdr 1.0.0", o);
            Assert.Contains("message: Center: Гальдр: языковой пакет старее мода", o);
        }
    }

    // Lang on its own: the built-in texts and a pack installed in a folder of its own.
    [Collection("InProcess")]
    public class LangRuleTests
    {
        [Fact]
        public void TextsPacksAndForms()
        {
            string dir = Play.NewGame(), pack = Path.Combine(dir, "Galdr_VoiceEN");
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "lang.txt"), "code = en\ntexts = 1.0.0\n");
            File.WriteAllText(Path.Combine(pack, "texts.txt"), "treewindow.close = Shut\n");
            File.WriteAllText(Path.Combine(pack, "fold.txt"), "ph = f\nff = f\n");
            File.WriteAllText(Path.Combine(pack, "stopwords.txt"), "# words\nyes, no\nstop\n");
            try
            {
                // Lang.Load finds the pack in its own folder under dir; Bind attaches the language
                // setting to a new BepInEx config file that is not saved on creation.
                Lang.Load(dir);
                Lang.Bind(new ConfigFile(Path.Combine(dir, "l.cfg"), false));
                Lang.Setting.Value = "en";
                int v = Lang.Version;
                var en = Lang.Find("en");
                Assert.False(en.Builtin);
                // The pack supplied one text, so every other English string came from the core.
                Assert.Equal(en.S.Count - 1, en.FromCore);
                Assert.Equal("Shut", Lang.T("treewindow.close"));
                Assert.Equal("Galdr", Lang.T("treewindow.galdr"));
                Assert.Equal("Mana: 30 / 60", Lang.F("galdrconsole.mana_n", 30, 60));
                // With no arguments F returns the pattern unfilled.
                Assert.Equal("Mana: {0} / {1}", Lang.F("galdrconsole.mana_n"));
                Assert.Equal("blow blows", Lang.Plural(1, "plural.blows") + " " + Lang.Plural(0, "plural.blows"));

                VoiceLang.Current = "en";
                // The comment line is skipped and comma-separated words are split, keeping their
                // order.
                Assert.Equal(new[] { "yes", "no", "stop" }, VoiceLang.StopWords());
                // Fold rules apply in file order, each to the output of the one before: "phfone"
                // becomes "ffone" by ph, then "fone" by ff.
                Assert.Equal("fone", VoiceLang.Fold("phfone"));

                Lang.Setting.Value = "рус";
                // "рус" selects the built-in ru, and the switch moves Version on.
                Assert.NotEqual(v, Lang.Version);
                Assert.False(Lang.IsEn);
                Assert.True(Lang.Find("ru").Builtin);
                Assert.Equal("Закрыть", Lang.T("treewindow.close"));
                Assert.Equal("Руны", Lang.T("Руны", "Runes"));
                // A key missing from the Russian texts falls back to the English one.
                Assert.Equal(en.S["pad.down"], Lang.T("pad.down"));
                Assert.Equal("no.such.key", Lang.T("no.such.key"));
                Assert.False(Lang.Has("no.such.key"));
                Assert.Equal("Мана: 30 / 60", Lang.F("galdrconsole.mana_n", 30, 60));
                // Russian forms: 1 takes удар, 3 and 22 take удара, 11 and 25 take ударов; 11
                // takes the last form though it ends in 1.
                Assert.Equal("удар удара ударов удара ударов", string.Join(" ", new[] { 1, 3, 11, 22, 25 }.Select(n => Lang.Plural(n, "plural.blows"))));
                Assert.Equal("«fire»", Lang.Word("fire"));
            }
            finally
            {
                // Lang is static, so the setting is dropped and texts are reloaded from a new
                // folder, leaving this test's pack out of later tests.
                Lang.Setting = null;
                Lang.Load(Play.NewGame());
            }
        }
    }
}
