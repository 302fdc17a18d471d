/*
 * Each test runs the game from a script, then checks both the printed output and the settings file
 * the run left on disk. CfgPath finds that file inside a game folder, and Value reads one key of
 * one section back out of its text, so the asserts compare the saved strings exactly as written.
 * The menu test passes only startup arguments and checks output alone.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Galdr.Tests
{
    public class ConfigTests
    {
        static string CfgPath(string game) => Path.Combine(game, "game/BepInEx/config/com.galdr.voicemagic.cfg");

        /// <summary>
        /// The lazy run of non-bracket characters keeps the search inside the named section, and
        /// the key must start a line; the value is the rest of that line, trimmed. For "[5.
        /// Effects]\nManaBase = 40\n" and ManaBase this gives "40"; with no match the empty group
        /// gives "".
        /// </summary>
        static string Value(string cfg, string section, string key)
            => Regex.Match(cfg, @"\[" + Regex.Escape(section) + @"\][^\[]*?\n" + key + " = (.*)").Groups[1].Value.Trim();

        // J2: a settings file of an older schema: old defaults move to the new ones, values the player
        // chose or that were changed after that schema stay, a gamepad cast key moves to Mouse3, and
        // the "6. Spell <Id>" values are what the spell uses.
        [Fact]
        public void OldSettingsFileIsMigrated()
        {
            string game = Play.NewGame();
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath(game)));
            // The file claims ConfigVersion 3, so the run has to upgrade it; ManaBase 40 is
            // expected to move, while ManaRegen 0.6 and PowerPerRank 0.07 must come through
            // unchanged.
            File.WriteAllText(CfgPath(game), "[1. Controls]\nCastKey = Joystick2Button5\nGamepadMagic = false\n"
                + "[5. Effects]\nManaBase = 40\nManaRegen = 0.6\nPowerPerRank = 0.07\n"
                + "[6. Spell 0_1]\nPower = 8\nManaCost = 5\n[9. Debug]\nConfigVersion = 3\n");
            string o = Play.Run("key K tap; click Fire; click Choose; screen", game);
            Assert.Contains("CastKey Joystick2Button5 moved to the gamepad scheme", o);
            Assert.Contains("Rebalanced ManaBase: 40 -> 60", o);
            Assert.Contains("Rebalanced 0_1/Power: 8 -> 9", o);
            // Exactly two values are rebalanced, so ManaCost 5 of spell 0_1 is kept and is what
            // the tree's screen shows.
            Assert.Equal(2, Regex.Matches(o, "Rebalanced").Count);
            Assert.Contains("Mana: <color=orange>5</color>", o);
            string cfg = File.ReadAllText(CfgPath(game));
            Assert.Equal("Mouse3", Value(cfg, "1. Controls", "CastKey"));
            Assert.Equal("true", Value(cfg, "1. Controls", "GamepadMagic"));
            Assert.Equal("60", Value(cfg, "5. Effects", "ManaBase"));
            Assert.Equal("0.6", Value(cfg, "5. Effects", "ManaRegen"));
            Assert.Equal("0.07", Value(cfg, "5. Effects", "PowerPerRank"));
            Assert.Equal("6", Value(cfg, "9. Debug", "ConfigVersion"));
            // Each header must follow a newline, so every section has to exist in the rewritten
            // file and none may be its first line; the language section is matched by its "0. "
            // prefix alone.
            foreach (string s in new[] { "0. ", "1. Controls", "2. Voice", "3. Knowledge", "4. Prices", "5. Effects", "6. Spell 4_5", "7. Galdrabok", "8. Foes", "9. Debug" })
                Assert.Contains("\n[" + s, cfg);
        }

        // J30: the settings window sets the keys, strictness, noise gate, toggles and listen mode.
        [Fact]
        public void SettingsWindowChangesSettings()
        {
            string game = Play.NewGame();
            // The Escape during the second rebinding leaves GaldrWindowKey at K, the key that
            // opened the window, while the first rebinding takes G.
            string o = Play.Run("key K tap; click Voice & keys; click Change near Cast button; key G tap; click Change near Galdr window; key Escape tap; "
                + "click › near Strictness; click › near Noise gate; click Toggle near Show what; click Toggle near Word bar; click › near Hold to listen; "
                + "screen", game);
            string cfg = File.ReadAllText(CfgPath(game));
            Assert.Equal("G", Value(cfg, "1. Controls", "CastKey"));
            Assert.Equal("K", Value(cfg, "1. Controls", "GaldrWindowKey"));
            Assert.Equal("toggle", Value(cfg, "1. Controls", "ListenMode"));
            Assert.Equal("false", Value(cfg, "1. Controls", "WordBar"));
            Assert.Equal("false", Value(cfg, "2. Voice", "ShowHeard"));
            // One step right on Strictness moves both MatchThreshold and InstantThreshold.
            Assert.Equal("0.78", Value(cfg, "2. Voice", "MatchThreshold"));
            Assert.Equal("0.9", Value(cfg, "2. Voice", "InstantThreshold"));
            Assert.Equal("0.012", Value(cfg, "2. Voice", "NoiseGate"));
            // Only the last screen dump is searched, so labels shown before the clicks cannot
            // satisfy these checks.
            var screen = o.Substring(o.LastIndexOf("status:"));
            Assert.Contains("text: Press to listen", screen);
            Assert.Contains("text: normal", screen);
        }

        // J38: the game's menu and its settings screen each get a button that opens the settings window.
        [Fact]
        public void MenuButtonsOpenSettings()
        {
            string o = Play.Run("screen; click Settings; click Galdr; screen; click Close; click Galdr; screen", args: "--menu");
            // Splitting on "status:" and skipping the first piece drops the output before the
            // first dump, so screens[i] is the output of the i-th screen command.
            var screens = o.Split("status:").Skip(1).ToList();
            Assert.Contains("button: [Galdr]", screens[0]);
            Assert.Contains("text: Voice language", screens[1]);
            Assert.Contains("text: Voice language", screens[2]);
            Assert.DoesNotContain("button: [Continue]", screens[2]);
            Assert.Contains("button: [Back]", screens[2]);
        }
    }
}
