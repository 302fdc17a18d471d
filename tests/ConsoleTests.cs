/*
 * One run in a fresh game folder sends each galdr console command and searches the printed output
 * for its reply, then a second run from the main menu checks which commands need a world.
 */
using System.IO;
using Xunit;

namespace Galdr.Tests
{
    public class ConsoleTests
    {
        // J37: the galdr cheat commands and galdrscan, their replies and usage; at the main menu galdr
        // asks for a world first.
        [Fact]
        public void GaldrCommands()
        {
            string game = Play.NewGame();
            // The first "galdr mana" comes before devcommands, so it must be refused; a bare
            // "galdr" prints the usage line, and "galdr knowledge" without a number asks for one.
            string o = Play.Run("console galdr mana; console devcommands; console galdr; console galdr mana 30; console galdr infmana; "
                + "console galdr knowledge; console galdr knowledge 120; console galdr cd; console galdr staves; console galdr food 2; "
                + "console galdr upgrade; console galdr fxdump; console galdr fxfind fireball; console galdr fx fx_fireball_staff_explosion; "
                + "console galdr fx nothing_here; console galdrscan; console galdr book; screen", game);
            Assert.Contains("'galdr mana' is not valid in the current context.", o);
            Assert.Contains("galdr mana [N] | galdr infmana | galdr knowledge N", o);
            Assert.Contains("Mana: 30 / 60", o);
            Assert.Contains("Infinite mana: on", o);
            Assert.Contains("How much? For example: galdr knowledge 500", o);
            Assert.Contains("Knowledge: 120", o);
            Assert.Contains("Cooldowns reset", o);
            Assert.Contains("Items given: 8", o);
            Assert.Contains("message: TopLeft: Added Dandelion Brew x2", o);
            Assert.Contains("upgrade: sfx_skillup", o);
            Assert.True(File.Exists(Path.Combine(game, "game/BepInEx/config/Galdr/fxdump.txt")));
            Assert.Contains("fx_fireball_staff_explosion, ", o);
            Assert.Contains("shown fx_fireball_staff_explosion", o);
            Assert.Contains("no prefab nothing_here", o);
            Assert.Contains("Scan done: ", o);
            // The scan report goes to the BepInEx folder itself, not to config/Galdr where fxdump
            // writes.
            Assert.True(File.Exists(Path.Combine(game, "game/BepInEx/Galdr-scan.txt")));
            Assert.Contains("text: Galdrabók", o);

            o = Play.Run("console devcommands; console galdr mana; console galdr knowledge 5; console galdrscan", args: "--menu");
            // Split length minus one counts occurrences: mana and knowledge both ask for a world,
            // while galdrscan still finishes at the menu.
            Assert.Equal(2, o.Split("Galdr: enter a world first").Length - 1);
            Assert.Contains("Scan done: ", o);
        }
    }
}
