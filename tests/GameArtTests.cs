/*
 * Tests GameArt's drawn sprites inside the test process: Recolor's per-key cache and tinting, the
 * wrapping of rune indices, and, in a booted run, that the rune tree and the HUD images really
 * show them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Galdr.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, never in parallel, which these
    /// need because they boot the game and search scene objects in this process.
    /// </summary>
    [Collection("InProcess")]
    public class GameArtTests
    {
        /// <summary>
        /// Counts pixels with alpha above 0.5, a rough measure of a glyph's shape that tells two
        /// runes apart.
        /// </summary>
        static int Drawn(Texture2D t) => t.GetPixels().Count(c => c.a > 0.5f);

        // Recolouring pulls an icon's colours toward the tint and lays a halo round it, once a key; runes wrap at 24.
        [Fact]
        public void RecolorAndRuneWrap()
        {
            var src = GameArt.Element(Element.Life);
            var blue = GameArt.Recolor(src, "art_blue", Color.blue, 1f, Color.white, 1f);
            Assert.NotSame(src, blue);
            // A second call with the same key returns the first sprite even for another source and
            // other colours, so the key alone decides.
            Assert.Same(blue, GameArt.Recolor(GameArt.Core(), "art_blue", Color.red, 0f, Color.black, 0f));
            Color[] a = src.texture.GetPixels(), b = blue.texture.GetPixels();
            int solid = System.Array.FindIndex(a, c => c.a == 1f && c.g > 0.2f);
            // Full tint strength toward blue leaves no red or green in a pixel that was opaque and
            // greenish.
            Assert.Equal(0f, b[solid].r + b[solid].g);
            Assert.True(b[solid].b > 0f);
            // Some pixel that was fully transparent gains alpha: the halo.
            Assert.Contains(Enumerable.Range(0, a.Length), i => a[i].a == 0f && b[i].a > 0f);
            Assert.Null(GameArt.Recolor(null, "art_none", Color.blue, 1f, Color.white, 1f));

            // 27 wraps to 3 because runes repeat every 24.
            Assert.Same(GameArt.Rune(3), GameArt.Rune(27));
            Assert.NotEqual(Drawn(GameArt.Rune(3).texture), Drawn(GameArt.Rune(4).texture));
        }

        // In a run, the rune tree and the HUD's spell tiles are drawn with these sprites.
        [Fact]
        public void TreeAndHudUseThem()
        {
            var h = Play.Boot();
            try
            {
                foreach (var c in new[] { "key K", "click Fire", "click Choose" }) h.Run(c);
                var tree = Sprites("GaldrTreeCanvas");
                SpellDef first = SpellDefs.Get(Element.Fire, 1);
                foreach (var s in new[] { GameArt.Core(), GameArt.Element(Element.Fire), GameArt.Spell(first), GameArt.Spell(SpellDefs.Get(Element.Fire, 2)),
                    GameArt.Knowledge(), GameArt.Pip(), GameArt.SoftLine(), GameArt.WoodPanel(), GameArt.Inset(), GameArt.Divider() })
                    Assert.Contains(s, tree);
                h.Run("key K");
                Assert.Contains(GameArt.Spell(first), Sprites("GaldrCooldown"));
            }
            finally { h.Run("quit"); }
        }

        // The sprites shown under the objects of that name.
        static HashSet<Sprite> Sprites(string under)
        {
            // FindObjectsOfType skips inactive objects, so only images shown right now count.
            return new HashSet<Sprite>(Object.FindObjectsOfType<Image>()
                .Where(i => i.sprite != null && Under(i.transform, under))
                .Select(i => i.sprite));
        }

        static bool Under(Transform t, string name) => t != null && (t.name == name || Under(t.parent, name));
    }
}
