using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Galdr.Tests
{
    [Collection("InProcess")]
    public class GameArtTests
    {
        static int Drawn(Texture2D t) => t.GetPixels().Count(c => c.a > 0.5f);

        // Each kind of sprite at the size its callers lay it out at (nine-sliced ones with their borders), drawn.
        [Fact]
        public void SpritesOfEachKind()
        {
            var fire3 = new SpellDef { Id = "art_0_3", Element = Element.Fire, Tier = 3 };
            var hybrid = new SpellDef { Id = "art_h", Element = Element.Hybrid, HybA = Element.Ice, HybB = Element.Dark, Tier = 6 };
            var sized = new (Sprite S, int W, int H)[]
            {
                (GameArt.Element(Element.Ice), 128, 128), (GameArt.Spell(fire3), 128, 128), (GameArt.Spell(hybrid), 128, 128),
                (GameArt.Core(), 128, 128), (GameArt.Rune(5), 128, 128), (GameArt.Boss("no_such_boss"), 128, 128),
                (GameArt.Glow(), 64, 64), (GameArt.Knowledge(), 64, 64), (GameArt.Pip(), 32, 32), (GameArt.SoftLine(), 4, 32),
                (GameArt.RingSheet(200, 80f, 50f, 20f), 200, 200), (GameArt.Divider(), 256, 12), (GameArt.Inset(), 64, 64), (GameArt.WoodPanel(), 128, 128),
            };
            foreach (var (s, w, h) in sized)
            {
                Assert.Equal((w, h), (s.texture.width, s.texture.height));
                Assert.True(Drawn(s.texture) > w * h / 50, s.name);
            }
            Assert.Equal(new Vector4(12f, 12f, 12f, 12f), GameArt.Inset().border);
            Assert.Equal(new Vector4(24f, 24f, 24f, 24f), GameArt.WoodPanel().border);
            Assert.Same(GameArt.Spell(fire3), GameArt.Spell(fire3));
            Assert.Same(GameArt.Rune(3), GameArt.Rune(27));
            Assert.NotEqual(Drawn(GameArt.Rune(3).texture), Drawn(GameArt.Rune(4).texture));
            Assert.NotEqual(GameArt.Spell(fire3).texture.GetPixels(), GameArt.Spell(new SpellDef { Id = "art_0_4", Element = Element.Fire, Tier = 4 }).texture.GetPixels());
            Assert.Null(GameArt.Spell(null));
            Assert.Null(GameArt.ItemIcon(0));

            // A 10 px ring of width 2 in red, a stroke, all as alpha.
            var cv = new GameArt.Canvas2(32, 32);
            cv.Circle(16f, 16f, 10f, 2f, 1f, 0f, 0f);
            cv.Both(2f, 2f, 2f, 8f, 2f, 0.5f);
            var t = cv.Bake(Color.red);
            Assert.Equal(0f, t.GetPixel(16, 16).a);
            Assert.Equal(new Color(1f, 0f, 0f, 1f), t.GetPixel(25, 16));
            Assert.Equal(0.5f, t.GetPixel(1, 5).a, 2);
        }

        [Fact]
        public void RecolorHexAndBossTrophies()
        {
            var src = GameArt.Element(Element.Life);
            var blue = GameArt.Recolor(src, "art_blue", Color.blue, 1f, Color.white, 1f);
            Assert.NotSame(src, blue);
            Assert.Same(blue, GameArt.Recolor(GameArt.Core(), "art_blue", Color.red, 0f, Color.black, 0f));
            Color[] a = src.texture.GetPixels(), b = blue.texture.GetPixels();
            int solid = System.Array.FindIndex(a, c => c.a == 1f && c.g > 0.2f);
            Assert.Equal(0f, b[solid].r + b[solid].g);
            Assert.True(b[solid].b > 0f);
            Assert.Contains(Enumerable.Range(0, a.Length), i => a[i].a == 0f && b[i].a > 0f);
            Assert.Null(GameArt.Recolor(null, "art_none", Color.blue, 1f, Color.white, 1f));

            Assert.Equal("FF8000", GameArt.Hex(new Color(1f, 0.5f, 0f)));
            Assert.Equal("FF0033", GameArt.Hex(new Color(2f, -1f, 0.2f, 0f)));
            foreach (var t in new[] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" })
                Assert.True(GameArt.IsBossTrophy(t), t);
            Assert.False(GameArt.IsBossTrophy("TrophyDeer"));
            Assert.False(GameArt.IsBossTrophy("Eikthyr"));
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
                foreach (var n in new[] { "ring1000_468_290_58", "core", "el0", "sp0_1", "sp0_2", "knowledge", "pip", "softline", "wood", "inset", "divider" })
                    Assert.Contains("Galdr_" + n, tree);
                h.Run("key K");
                Assert.Contains("Galdr_sp0_1", Sprites("GaldrCooldown"));
            }
            finally { h.Run("quit"); }
        }

        // The names of the sprites shown under the objects of that name.
        static HashSet<string> Sprites(string under)
        {
            return new HashSet<string>(Object.FindObjectsOfType<Image>()
                .Where(i => i.sprite != null && Under(i.transform, under))
                .Select(i => i.sprite.name));
        }

        static bool Under(Transform t, string name) => t != null && (t.name == name || Under(t.parent, name));
    }
}
