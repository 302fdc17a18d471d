using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace Galdr.Tests
{
    public class StatsTests
    {
        static string Dir(string game) => Path.Combine(game, "game/BepInEx/config/Galdr");
        static string Session(string game) => File.ReadAllText(Path.Combine(Dir(game), "stats-session.txt"));
        const string Settings = "key Escape; click Galdr; ";

        // J31: rated in the settings window; the rating file and the statistics hold score and reason.
        [Fact]
        public void RatingIsSavedAndCounted()
        {
            string game = Play.NewGame();
            string o = Play.Run(Settings + "click Rate Galdr; click 4; click The spells; click Send", game);
            Assert.Contains("Thank you for the rating", o);
            Assert.Equal("score=4\nwhy=1\n", File.ReadAllText(Path.Combine(Dir(game), "stats-survey.txt")));
            Assert.Contains("\"rate\":[4,1]", Session(game));
        }

        // J32: the launch line and the half-hourly report reach the receiver; the sitting after it is
        // kept on disk and goes at the next start, then its file is gone.
        [Fact]
        public void LaunchSessionAndPendingReport()
        {
            string game = Play.NewGame();
            string o = Play.Run("console devcommands; console galdr food; use GaldrFood_Meadows; wait 1805; use GaldrPotion1; wait 61; stats 2", game);
            string id = File.ReadAllText(Path.Combine(Dir(game), "install.id"));
            Assert.Contains("POST /v1/launch {\"id\":\"" + id + "\",\"v\":\"1.0.0\",\"lang\":\"en\"", o);
            string sent = o.Split('\n').Single(l => l.StartsWith("POST /v1/session"));
            Assert.Contains("\"min\":30,", sent);
            Assert.Contains("\"eat.GaldrFood_Meadows\":1", sent);
            Assert.DoesNotContain("GaldrPotion1", sent);
            string kept = Session(game);
            Assert.Contains("\"min\":1,", kept);
            Assert.Contains("\"eat.GaldrPotion1\":1", kept);
            Assert.DoesNotContain("GaldrFood_Meadows", kept);

            o = Play.Run("stats 2", game);
            Assert.Contains("POST /v1/session " + kept, o);
            Assert.False(File.Exists(Path.Combine(Dir(game), "stats-session.txt")));
        }

        // A pending file too short to be a report is deleted unsent.
        [Fact]
        public void BrokenPendingFileIsDropped()
        {
            string game = Play.NewGame();
            Directory.CreateDirectory(Dir(game));
            File.WriteAllText(Path.Combine(Dir(game), "stats-session.txt"), "{\"id\":1}");
            string o = Play.Run("stats 1", game);
            Assert.Single(o.Split('\n').Where(l => l.StartsWith("POST ")));
            Assert.False(File.Exists(Path.Combine(Dir(game), "stats-session.txt")));
        }

        // J33: the report goes to the clipboard and the log, with what the plug-in knows now.
        [Fact]
        public void ReportIsCopied()
        {
            string o = Play.Run(Settings + "click Copy report; clipboard; screen");
            string clip = o.Substring(o.IndexOf("clipboard: "));
            Assert.Contains("clipboard: Galdr report ", clip);
            Assert.Contains("Statistics: sent (200); game counters -", clip);
            Assert.Contains("Listen mode: Hold (Mouse3)", clip);
            Assert.Contains("Report copied:\nGaldr report ", o);
            Assert.Contains("text: The report is on the clipboard", clip);
        }

        // Taint: the sitting's bits in "dirty", the install's in the pace file; only watched world keys count.
        [Fact]
        public void TaintBitsBySittingAndInstall()
        {
            string game = Play.NewGame();
            Play.Run("console devcommands; console galdr knowledge 5; console setkey NoPortals; wait 61", game);
            Assert.Contains("\"dirty\":3,", Session(game));
            Assert.Contains("taint=3\n", File.ReadAllText(Path.Combine(Dir(game), "stats-pace.txt")));

            string cfg = Path.Combine(game, "game/BepInEx/config/com.galdr.voicemagic.cfg");
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), "ShoutBonus = .*", "ShoutBonus = 0.2"));
            Play.Run("console devcommands; console setkey DeathPenalty; wait 61", game);
            Assert.Contains("\"dirty\":13,", Session(game));
            Assert.Contains("taint=15\n", File.ReadAllText(Path.Combine(Dir(game), "stats-pace.txt")));
        }
    }

    // Stats on its own: the plug-in's config in a fresh folder, statistics to a local receiver.
    [Collection("InProcess")]
    public class StatsRuleTests
    {
        static readonly string Root = Play.NewGame();
        static readonly Telemetry.Receiver Rx = new Telemetry.Receiver();

        static StatsRuleTests()
        {
            Paths.SetRoot(Root);
            GaldrConfig.Init(new ConfigFile(Path.Combine(Root, "galdr.cfg"), true));
            GaldrConfig.StatsUrl.Value = Rx.Url;
            Plugin.Log ??= BepInEx.Logging.Logger.CreateLogSource("Galdr");
            Stats.OnLaunch();
        }

        // Other in-process tests count into the same sitting: each test starts from an empty one.
        public StatsRuleTests() => typeof(Stats).GetMethod("Reset", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        static string Saved()
        {
            Stats.OnRate(9, -5);
            return File.ReadAllText(Path.Combine(Root, "BepInEx/config/Galdr/stats-session.txt"));
        }

        [Fact]
        public void SessionFieldsFromWhatWasDone()
        {
            Stats.OnCast("Fire Ball!", 0);
            Stats.OnCast("Fire Ball!", 2);
            Stats.OnCast("Fire Ball!", 7);
            Stats.OnMiss("log.nomana");
            Stats.OnMiss("nomana");
            Stats.OnVoice("Bolt", "log.cast", 0.8f);
            Stats.OnVoice("Bolt", "log.cast", 0.9f);
            Stats.OnVoice("Bolt", "log.ambiguous");
            Stats.OnVoice(null, "log.unknown");
            Stats.OnWord("Bolt", 4);
            Stats.OnWord("Bolt", 6);
            Stats.OnSpellDamage("Bolt", 40.4f);
            Stats.OnSpellDamage("Bolt", 200000f);
            Stats.OnKnow(null, 3f);
            string s = Saved();
            Assert.Contains("\"FireBall\":[1,0,2]", s);
            Assert.Contains("\"nomana\":2", s);
            Assert.Contains("\"unheard\":1", s);
            Assert.Contains("\"vox\":{\"Bolt\":[2,1,0,0,1,0]}", s);
            Assert.Contains("\"dmg\":{\"Bolt\":[40,1]}", s);
            Assert.Contains("\"know\":{\"other\":3}", s);
            Assert.Contains("\"rate\":[5,-1]", s);
            Assert.Contains("casts 3,", Stats.Counters);
        }

        // Errors and warnings of the plug-in by the start of the line; other mods' errors by the member they name.
        [Fact]
        public void ErrorsCountedByArea()
        {
            Plugin.Log.LogWarning("Voice cleanup: the thread did not stop");
            Plugin.Log.LogError("Voice: no device");
            Plugin.Log.LogError("Failure (load bank) in C:\\Users\\me");
            Plugin.Log.LogError("Spell error 042: x");
            Plugin.Log.LogWarning("C:\\Users\\me\\file missing");
            Plugin.Log.LogInfo("Voice ready");
            var other = BepInEx.Logging.Logger.CreateLogSource("Other");
            other.LogError("NullReferenceException at Galdr.Stats.Tick ()");
            other.LogWarning("slow: Galdr.Hud.Update");
            other.LogError("nothing of ours");
            string s = Saved();
            Assert.Contains("\"err\":{\"w.Voice_cleanup\":1,\"e.Voice\":1,\"e.step_load_bank\":1,\"e.spell_042\":1,\"w.other\":1,\"e.x_Stats\":1}", s);
        }
    }
}
