using System.IO;
using System.Linq;
using Xunit;

namespace Galdr.Tests
{
    public class StartTests
    {
        static string Saves(string game) => Path.Combine(game, "game/BepInEx/config/Galdr");

        // J1: BepInEx loads the plug-in; it writes its config, patches the game and makes its objects.
        // On quit the voice thread ends and its patches are removed.
        [Fact]
        public void PluginLoadsAndStops()
        {
            string game = Play.NewGame();
            string o = Play.Run("screen", game);
            Assert.Contains("Galdr 1.0.0 loaded", o);
            Assert.Contains("ZInput methods hooked", o);
            Assert.True(File.Exists(Path.Combine(game, "game/BepInEx/config/com.galdr.voicemagic.cfg")));
            Assert.Contains("voice thread ended, plug-in patches removed", o);
        }

        // J36: quitting saves the progress to its file and into the character (the game's profile);
        // the next start takes the newer of the two and keeps a backup of the file.
        [Fact]
        public void ProgressIsSavedAndLoaded()
        {
            string game = Play.NewGame(), file = Path.Combine(Saves(game), "Bjorn.txt");
            Play.Run("console devcommands; console galdr knowledge 50", game);
            Assert.Contains("knowledge=50\n", File.ReadAllText(file));
            File.WriteAllText(file, "savedAt=1\nknowledge=7\n");
            string o = Play.Run("console devcommands; console galdr knowledge 1", game);
            Assert.Contains("Magic progress loaded (character): element not chosen, Knowledge 50,", o);
            Assert.Contains("Knowledge: 51", o);
            Assert.Equal("savedAt=1\nknowledge=7\n", File.ReadAllText(file + ".1.bak"));
            Assert.Contains("knowledge=51\n", File.ReadAllText(file));
        }

        // A file stamped with another character's id is left alone; this one saves beside it.
        [Fact]
        public void StrangersFileIsLeftAlone()
        {
            string game = Play.NewGame(), file = Path.Combine(Saves(game), "Bjorn.txt");
            Directory.CreateDirectory(Saves(game));
            File.WriteAllText(file, "owner=5\nknowledge=9\n");
            string o = Play.Run("console devcommands; console galdr knowledge 3", game);
            Assert.Contains("«Bjorn.txt» belongs to another character", o);
            Assert.Contains("Knowledge: 3", o);
            Assert.Equal("owner=5\nknowledge=9\n", File.ReadAllText(file));
            string own = Directory.GetFiles(Saves(game), "Bjorn_*.txt").Single();
            Assert.Contains("knowledge=3\n", File.ReadAllText(own));
        }

        // J42: while a plug-in window is open the game takes no keys or clicks: no walking, no attack.
        [Fact]
        public void WindowHoldsGameInput()
        {
            const string Walk = "key W down; wait 1; key W up; mouse left; screen; ";
            string o = Play.Run("key K tap; " + Walk + "key Escape tap; " + Walk);
            var st = o.Split('\n').Where(l => l.StartsWith("status:")).ToList();
            Assert.EndsWith("stamina 50/50 eitr 0/0 at 0 0 0", st[0]);
            Assert.DoesNotContain("stamina 50/50", st[1]);
            Assert.DoesNotContain("at 0 0 0", st[1]);
        }
    }
}
