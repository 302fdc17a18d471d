/*
 * Runs scripted game sessions through Play.Run and checks the text output with regexes for
 * creature hp, speed, caster position and tooltip damage. Scripts are built by joining Tree's
 * pieces, so every piece ends in "; ". ConditionRuleTests instead boots a host in this process and
 * reads Conditions.EnvMult directly between commands.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Galdr.Tests
{
    // Spells cast from the rune tree's Cast button (CastWithoutVoice), words opened without rank thresholds.
    public static class Tree
    {
        /// <summary>
        /// Each --set names a section/key pair. The same string is passed as args to every Play.Run
        /// in SpellTests.
        /// </summary>
        public const string Args = "--set \"4. Prices/Threshold=0\" --set \"9. Debug/CastWithoutVoice=true\" --set \"5. Effects/ManaBase=1000\"";
        /// <summary>
        /// Enables dev commands, grants knowledge and sets two keys. It then opens the window with
        /// K and picks Fire, so Tree.Open starts inside the rune tree.
        /// </summary>
        public const string Start = "console devcommands; console galdr knowledge 100000; console setkey defeated_gdking; console setkey defeated_bonemass; "
            + "key K; click Fire; click Choose; ";

        /// <summary>
        /// Clicks each word and then Unlock, then closes the window. Open("Spark") gives "click
        /// Spark; click Unlock; key K; ", and an empty call gives only "key K; ".
        /// </summary>
        public static string Open(params string[] words) => string.Concat(words.Select(w => "click " + w + "; click Unlock; ")) + "key K; ";
        /// <summary>
        /// Opens the window, selects the word and presses Cast, then waits so the effect lands
        /// before the next command; Cast("Firebolt", 2) gives "key K; click Firebolt; click Cast;
        /// wait 2; ".
        /// </summary>
        public static string Cast(string word, float wait = 1f) => "key K; click " + word + "; click Cast; wait " + wait + "; ";

    }

    public class SpellTests
    {
        /// <summary>
        /// The output writes decimals with a dot, so numbers are parsed culture-independently.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // J13: a bolt burns its target, frost slows and roots what it already chilled, a boss is only slowed by Freeze,
        // Blink carries the caster, Mend closes a wound.
        [Fact]
        public void SpellsTakeEffect()
        {
            // Each "creatures" or "status" prints a snapshot right after a cast. Hoarfrost is cast
            // twice with "console galdr cd" between, giving two Troll lines. The moves keep the
            // targets apart.
            string o = Play.Run(Tree.Start + Tree.Open("Ice Shard", "Hoarfrost", "Freeze", "Spark", "Chain Lightning", "Blink", "Mend")
                + "aim Greydwarf; " + Tree.Cast("Firebolt", 2) + "creatures; "
                + "spawn Troll; aim Troll; " + Tree.Cast("Hoarfrost", 0.3f) + "creatures 6; console galdr cd; " + Tree.Cast("Hoarfrost", 0.3f) + "creatures 6; "
                + "move 0 0 30; spawn Eikthyr; aim Eikthyr; " + Tree.Cast("Freeze", 0.3f) + "creatures 6; "
                + "move 0 0 0; aim Deer; " + Tree.Cast("Blink", 0.3f) + "status; "
                + "move 40 0 40; spawn Greydwarf; wait 2; status; " + Tree.Cast("Mend", 0.3f) + "status", args: Tree.Args);
            // After the Firebolt, hp must fall between 20 and 39.9 of 40 and Burning must be
            // shown.
            Assert.Matches(@"Greydwarf \(Greydwarf\) level 1 hp [23]\d\.\d/40 speed 2 at 18\.4 m \[Burning\]", o);
            // Troll lines in output order: the first follows the first Hoarfrost, the second
            // follows the second.
            var troll = o.Split('\n').Where(l => l.StartsWith("Troll (Troll)")).ToList();
            Assert.Contains("speed 1.2 ", troll[0]);
            Assert.Contains("speed 0 ", troll[1]);
            Assert.Contains("Eikthyr (Eikthyr) level 1 hp 500/500 speed 1 ", o);
            // The search starts at "aiming at Deer", so the first Bjorn line matched is the one
            // printed after Blink; the groups are x and z.
            var at = Regex.Match(o.Substring(o.IndexOf("aiming at Deer")), @"Bjorn hp 25/25 .* at (\S+) 0 (\S+)").Groups;
            // Horizontal distance from the origin, where the caster stood before Blink; x 6 and z
            // 7.5 give 9.6.
            float x = float.Parse(at[1].Value, Inv), z = float.Parse(at[2].Value, Inv), moved = (float)System.Math.Sqrt(x * x + z * z);
            Assert.InRange(moved, 9f, 10.5f);
            Assert.Contains("Bjorn hp 15/25 stamina 50/50 eitr 0/0 at 40 0 40", o);
            // The last status at 40 0 40 comes after Mend, so hp is full again after the 15/25
            // above.
            Assert.StartsWith("Bjorn hp 25/25", o.Split('\n').Last(l => l.Contains("at 40 0 40")));
        }

        /// <summary>
        /// Finds the nth tooltip where the spell's name line is followed, within at most two other
        /// text lines, by the orange damage value. Index 0 is before the storm and index 1 is
        /// after.
        /// </summary>
        static float Damage(string o, string spell, int nth)
            => float.Parse(Regex.Matches(o, @"text: " + spell + @"\b[^\n]*\n(?:text: [^\n]*\n){0,2}?text: Damage: <color=orange>([0-9.]+)")[nth].Groups[1].Value, Inv);

        // J16: a thunderstorm strengthens lightning and its rain soaks the caster, weakening fire; a lightning word cast
        // while wet strikes the caster too.
        [Fact]
        public void WeatherChangesSpells()
        {
            // Shows both tooltips. It runs once before and once after the storm, so each spell's
            // damage appears twice.
            string look = "key K; click Spark; screen; click Firebolt; screen; key K; ";
            string o = Play.Run(Tree.Start + Tree.Open("Spark") + look + "console env ThunderStorm; wait 2; " + look + "aim Skeleton; "
                + Tree.Cast("Spark", 0.3f) + "console galdr cd; " + Tree.Cast("Spark", 0.3f) + "status", args: Tree.Args);
            // A ratio between 1.2 and 1.3 matches the +25% shown for the thunderstorm; 59 checks
            // the matching fall for fire.
            Assert.InRange(Damage(o, "Spark", 1) / Damage(o, "Spark", 0), 1.2f, 1.3f);
            Assert.InRange(Damage(o, "Firebolt", 1) / Damage(o, "Firebolt", 0), 0.7f, 0.8f);
            Assert.Contains("thunderstorm +25%", o);
            Assert.Contains("wet −25%", o);
            Assert.Contains("message: TopLeft: You are wet, and the lightning struck you as well", o);
            // Reads the final status line: the caster must be hurt by the strike but still alive.
            Assert.InRange(int.Parse(Regex.Match(o.Substring(o.LastIndexOf("Bjorn hp")), @"hp (\d+)/25").Groups[1].Value), 1, 23);
        }
    }

    // The condition multipliers: modifiers on one element compound, the result is held to 0.7–1.25, a hybrid takes the
    // mean of its two elements. The world's clock starts at night. (Cheats are a process-wide switch: turned off again.)
    [Collection("InProcess")]
    public class ConditionRuleTests
    {
        [Fact]
        public void MultipliersCompoundAndClamp()
        {
            var h = Play.Boot();
            try
            {
                float M(string id) => Conditions.EnvMult(SpellDefs.Get(id));
                // Each command is followed by 1.1 s of waiting before any multiplier is read.
                void Go(string c) { h.Run(c); h.Run("wait 1.1"); }
                Go("console devcommands");
                Assert.Equal(new[] { 1f, 1f, 1.1f, 1.2f, 0.99f }, new[] { M("0_1"), M("1_1"), M("2_1"), M("3_1"), M("4_1") }, new Near());
                Go("move 3500 0 0");
                // After the move, 2_3 sits at the upper bound 1.25.
                Assert.Equal(1.25f, M("2_3"), 3);
                Go("move 0 0 -6500");
                Assert.Equal(new[] { 1.2f, 0.77f }, new[] { M("0_1"), M("2_1") }, new Near());
                Go("console env ThunderStorm");
                Assert.True(Conditions.PlayerWet);
                // 1.075 is the mean of 0.9 and 1.25, the two values checked beside it.
                Assert.Equal(new[] { 0.9f, 1.25f, 1.075f }, new[] { M("0_5"), M("1_2"), M("h_0") }, new Near());
                Go("console skiptime 900");
                // After the skip, 3_1 and 4_1 move from 1.2 and 0.99 to 0.9 and 1.1.
                Assert.Equal(new[] { 0.9f, 1.1f }, new[] { M("3_1"), M("4_1") }, new Near());
            }
            finally { h.Run("console devcommands"); h.Run("quit"); }
        }

        /// <summary>
        /// Tolerance equality of 0.001. GetHashCode is constant because near-equal floats must hash
        /// alike, and no other hash keeps that rule.
        /// </summary>
        sealed class Near : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => System.Math.Abs(a - b) < 0.001f;
            public int GetHashCode(float f) => 0;
        }
    }
}
