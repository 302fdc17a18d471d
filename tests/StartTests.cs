using System.IO;
using Xunit;

namespace Galdr.Tests
{
    public class StartTests
    {
        // J1: BepInEx loads the plug-in; it writes its config, patches the game and makes its objects.
        [Fact]
        public void PluginLoadsAndStops()
        {
            string game = Play.NewGame();
            string o = Play.Run("screen", game);
            Assert.Contains("Galdr 1.0.0 loaded", o);
            Assert.Contains("ZInput methods hooked", o);
            Assert.True(File.Exists(Path.Combine(game, "game/BepInEx/config/com.galdr.voicemagic.cfg")));
        }
    }
}
