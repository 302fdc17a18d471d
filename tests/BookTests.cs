using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Galdr.Tests
{
    public class BookTests
    {
        static string Ledger(string game) => Path.Combine(game, "game/BepInEx/config/Galdr/worlds/Midgard.books");
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        static string[] Screens(string o) => o.Split("status: ");

        // J28: the book opens from the item, the tree's button and the console; keys, wheel, corner clicks and the pad turn it; Esc and B close it.
        // A page shown by turning counts as seen in the statistics.
        [Fact]
        public void BookOpensTurnsAndCloses()
        {
            string game = Play.NewGame();
            string o = Play.Run("give GaldrBook; use GaldrBook; screen; key RightArrow; wait 1; wheel -1; wait 1; click ›; wait 1; pad RBumper; wait 1; screen; "
                + "wheel 1; wait 1; key A; wait 1; screen; key Escape; screen; key K; click Galdrabók; screen; pad B; screen; console devcommands; console galdr book; screen; wait 61", game);
            var s = Screens(o);
            Assert.Contains("— 1 —", s[1]);
            Assert.Contains("Whoever finds it shall read it", s[1]);
            Assert.Contains("— 8 —", s[2]);
            Assert.Contains("— 9 —", s[2]);
            Assert.Contains("— 4 —", s[3]);
            Assert.Contains("— 5 —", s[3]);
            Assert.DoesNotMatch("— \\d+ —", s[4]);
            Assert.Contains("— 5 —", s[5]);
            Assert.DoesNotMatch("— \\d+ —", s[6]);
            Assert.Contains("— 5 —", s[7]);
            Assert.Contains("\"b.how_to_cast\"", File.ReadAllText(Path.Combine(game, "game/BepInEx/config/Galdr/stats-session.txt")));
        }

        // J29: a new player without a book gets one by raven, picks it up, and the world's ledger names both.
        [Fact]
        public void RavenBringsABookAndTheLedgerKeepsIt()
        {
            string game = Play.NewGame();
            string o = Play.Run("wait 20; interact GaldrBook; inventory; wait 25", game);
            Assert.Contains("hugin: Galdrabók: I found this in an abandoned house", o);
            Assert.Contains("GaldrBook (Galdrabók) x1", o);
            string id = Regex.Match(o, @"Galdrabok (\w+): a raven brought the book to player Bjorn").Groups[1].Value;
            var lines = File.ReadAllLines(Ledger(game));
            Assert.Matches(@"^player -?\d+ " + B64("Bjorn") + "$", lines[1]);
            Assert.Matches("^book " + id + @" \d+ 0 0$", lines.Single(l => l.StartsWith("book ")));
        }

        // J45: a spell cast without a word and a foe it wounded killed, told on the chronicle page.
        [Fact]
        public void ChronicleCountsCastsAndKills()
        {
            string o = Play.Run("console devcommands; console god; key K; click Fire; click Choose; key Escape; spawn Neck; mouse 3 down; key Alpha1; mouse 3 up; wait 2; "
                + "kill Neck; wait 2; console galdr book; " + string.Concat(Enumerable.Repeat("key D; wait 1; ", 5)) + "screen");
            string page = Screens(o).Last();
            Assert.Contains("Spells cast: <color=#6b1d0c>1</color> | Favourite: <color=#6b1d0c>Firebolt</color>, 1 time |  | Fire: 1", page);
            Assert.Contains("Foes slain with magic: <color=#6b1d0c>1</color>", page);
            Assert.Contains("Mana spent: 10 | Cast without a word: 1", page);
        }

        // No second book while one lies near; away from it, a full quota makes the raven take the grounded book back; a grown quota
        // gets a new one, but only after the cooldown.
        [Fact]
        public void GiftCooldownAndQuota()
        {
            string o = Play.Run("wait 20; screen; wait 100; screen; move 100 0 0; wait 20; screen; config ExtraBooks = 1; move 200 0 0; wait 60; screen; wait 50; screen");
            var s = Screens(o).Select(x => Regex.Matches(x, "a raven brought the book").Count + "/" + Regex.Matches(x, "taken from the ground by a raven").Count);
            Assert.Equal(new[] { "1/0", "0/0", "1/1", "0/0", "1/0" }, s.Take(5));
        }

        // A ledger from earlier play is read back: a book gone past the grace and one unseen past the lease are lost and one new copy is
        // placed in the Meadows; a book that vanished only now or was seen again stays; untouched records are written back as they were.
        [Fact]
        public void LostBooksAreReplaced()
        {
            string game = Play.NewGame();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Directory.CreateDirectory(Path.GetDirectoryName(Ledger(game)));
            string[] kept = { "book cccc " + (now - 10) + " " + (now - 5) + " 0", "book eeee " + (now - 100) + " " + (now - 200) + " 0" };
            File.WriteAllLines(Ledger(game), new[] { "galdrbooks=1", "player 11 " + B64("Åsa"), "player 12 " + B64("Leif"), "player 13 " + B64("Ulf"),
                "book aaaa " + (now - 200 * 3600) + " 0 0", "book bbbb " + (now - 1000) + " " + (now - 500) + " 0", kept[0], kept[1] });
            string o = Play.Run("give GaldrBook; use GaldrBook; key Escape; wait 30", game);
            Assert.Contains("Galdrabok: world «Midgard», players 3, books tracked 4", o);
            Assert.Contains("Galdrabok aaaa not seen for a long time", o);
            Assert.Contains("Galdrabok bbbb destroyed", o);
            Assert.DoesNotContain("a raven brought", o);
            string made = Regex.Match(o, @"Galdrabok (\w+) appeared in the Meadows").Groups[1].Value;
            var lines = File.ReadAllLines(Ledger(game));
            Assert.Contains("player 11 " + B64("Åsa"), lines);
            Assert.Equal(4, lines.Count(l => l.StartsWith("player ")));
            Assert.Contains(lines, l => l.StartsWith("book aaaa ") && l.EndsWith(" 1"));
            Assert.Contains(lines, l => l.StartsWith("book bbbb ") && l.EndsWith(" 1"));
            Assert.Subset(lines.ToHashSet(), kept.ToHashSet());
            Assert.Contains(lines, l => l.StartsWith("book " + made + " ") && l.EndsWith(" 0 0"));
            Assert.Equal(6, lines.Count(l => l.StartsWith("book ")));
        }
    }

    [Collection("InProcess")]
    public class BookPageTests
    {
        // The pages follow progress: all five elements until one is native, then the known one; a fallen boss opens weather and gear;
        // the first cast opens the chronicle; an odd count gets a blank leaf.
        [Fact]
        public void PageOrderFollowsProgress()
        {
            var h = Play.Boot();
            try
            {
                string Keys() => string.Join(" ", BookText.Pages().Select(p => p.Frontispiece ? "#" : p.Key?.Replace("booktext.", "") ?? "_"));
                h.Run("key LeftShift");   // the keyboard in use, whatever an earlier test left: a pad adds its own page
                const string Head = "# the_word how_to_cast loud_title treewindow.knowledge the_circle roles_title progression.mana the_altar ";
                Assert.Equal(Head + "from_the_diary element_0 element_1 element_2 element_3 element_4 last_words", Keys());
                foreach (var c in new[] { "console devcommands", "key K", "click Fire", "click Choose", "key Escape" }) h.Run(c);
                Assert.Equal(Head + "from_the_diary element_0 last_words", Keys());
                h.Run("console setkey defeated_eikthyr");
                Assert.Equal(Head + "weather_and_gear from_the_diary element_0 last_words _", Keys());
                foreach (var c in new[] { "mouse 3 down", "key Alpha1", "mouse 3 up" }) h.Run(c);
                Assert.Equal(Head + "weather_and_gear from_the_diary element_0 chron.title last_words", Keys());
            }
            finally { h.Run("quit"); }
        }
    }
}
