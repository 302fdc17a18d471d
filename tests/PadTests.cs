using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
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
        // open the tree, B closes it, the modifier and Y listen; in the tree the stick's pointer and A pick a node.
        [Fact]
        public void PadMagicAndPointer()
        {
            string o = Play.Run("console devcommands; console god; key K; click Fire; click Choose; key K; spawn Greyling; "
                + "pad LBumper down; pad DPadUp; pad DPadRight; pad RStick; pad LBumper up; screen; "
                + "pointer 702 746; stick left 0.15 0; pad A; screen; pad B; "
                + "pad LBumper down; pad Y down; screen; pad Y up; pad LBumper up");
            Assert.Matches(@"damage: «fire»\n(.*\n)*message: TopLeft: Slot 2 is empty\n(.*\n)*text: Firebolt  ·", o);
            Assert.Contains("text: Sets whoever you look at on fire.", o);
            Assert.Matches(@"text: <color=#7fb4ff></color><color=#4a4238>\|{10}</color>  …", o);
        }
    }

    // The pad's pointer in the plug-in's windows (the example run in this process).
    [Collection("InProcess")]
    public class PadCursorTests
    {
        [Fact]
        public void PointerFollowsPadAndWindow()
        {
            var h = Play.Boot();
            try
            {
                foreach (var c in new[] { "key K", "click Fire", "click Choose", "pointer 702 746" }) h.Run(c);
                Assert.False(PadCursor.Visible);
                h.Run("stick left 0.15 0");
                Assert.True(PadCursor.Visible);
                Assert.Equal(new Vector2(702f, 746f), PadCursor.Pointer);
                h.Run("pad A");
                Assert.Contains("text: Ignite", h.Run("screen"));
                h.Run("stick left 0.6 0");
                Assert.Equal(702f + 900f * 0.5f / 30f, PadCursor.Pointer.x, 2);
                h.Run("stick left 1 1");
                h.Run("wait 3");
                Assert.Equal(new Vector2(1920f, 1080f), PadCursor.Pointer);
                h.Run("stick left 0 0");
                h.Run("pointer 500 400");
                Assert.False(PadCursor.Visible);
                Assert.Equal(new Vector2(500f, 400f), PadCursor.Pointer);
                h.Run("stick left 0.15 0");
                Assert.True(PadCursor.Visible);
                h.Run("pad B");
                Assert.False(PadCursor.Visible);
                h.Run("key K");
                Assert.True(PadCursor.Visible);
                h.Run("config GamepadCursor = false");
                Assert.False(PadCursor.Visible);
            }
            finally { h.Run("quit"); }
        }
    }
}
