using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Galdr.Tests
{
    public class PadTests
    {
        // J11: cast key + 1..9 casts the loadout's slot (an empty one says so), the test-cast key casts the
        // picked spell, and the tree's Cast button casts the spell on its page.
        [Fact]
        public void QuickAndTestCasts()
        {
            string o = Play.Run("console devcommands; console god; config CastWithoutVoice = true; key Mouse4; key K; click Fire; click Choose; "
                + "spawn Greyling; click Cast; wait 0.5; screen; wait 2; key Mouse4; screen; wait 2; "
                + "key Mouse3 down; key Alpha2; key Alpha1; key Mouse3 up; screen");
            Assert.Contains("message: TopLeft: Choose a spell in the galdr window", o);
            Assert.Contains("message: TopLeft: Slot 2 is empty", o);
            Assert.Contains("damage: «fire»", o);
            // The mana bar after each cast: ten less each time, a little back between.
            var mana = Regex.Matches(o, @"text: (\d+)\ntext: 1 fire\ntext: 2\n").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(new[] { 50, 41, 32 }, mana);
        }

        // J12: with the pad, the modifier and a d-pad button cast a slot, the modifier and the right stick
        // open the tree, B closes it, the modifier and Y listen; in the tree the right stick moves the pointer
        // onto Ignite and A picks it, then the left stick pans the map (Firebolt comes under the still pointer).
        [Fact]
        public void PadMagicAndPointer()
        {
            string o = Play.Run("console devcommands; console god; key K; click Fire; click Choose; key K; spawn Greyling; "
                + "pad LBumper down; pad DPadUp; pad DPadRight; pad RStick; pad LBumper up; screen; "
                + "pointer 462 746; stick right 0.6 0; wait 0.5; stick right 0 0; pad A; screen; "
                + "stick left 0 0.6; wait 0.1; stick left 0 0; pad A; screen; pad B; "
                + "pad LBumper down; pad Y down; screen; pad Y up; pad LBumper up");
            Assert.Matches(@"damage: «fire»\n(.*\n)*message: TopLeft: Slot 2 is empty\n(.*\n)*text: Firebolt  ·", o);
            Assert.Matches(@"text: Sets whoever you look at on fire\.(.*\n)*text: A fireball flies straight", o);
            Assert.Matches(@"text: <color=#7fb4ff></color><color=#4a4238>\|{10}</color>  …", o);
        }
    }
}
