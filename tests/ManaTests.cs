using Xunit;

namespace Galdr.Tests
{
    public class ManaTests
    {
        // J14: the mana bar beside the health bar fills from the regen (quicker at the altar, which the status
        // line says), a mana food raises the pool, and the spell tiles above it name the loadout; the tree's core
        // page shows the regen that a charm put on while it is open brings.
        [Fact]
        public void ManaBarStatusAndTiles()
        {
            string o = Play.Run("console devcommands; key K; click Fire; click Choose; key K; screen; give GaldrFood_Meadows; use GaldrFood_Meadows; "
                + "console galdr mana 0; build galdr_runealtar; wait 5; screen; key K; click Core; give GaldrCharm; equip GaldrCharm; screen");
            Assert.Contains("text: 60\ntext: 1 fire\n", o);
            Assert.Contains("Mana: 0 / 80", o);
            Assert.Matches(@"text: 11\ntext: <color=#7fb4ff>the altar hastens your mana</color>\ntext: 1 fire\n", o);
            Assert.Contains("text: Mana <color=orange>80</color>   ·   regen <color=orange>2.5/s</color>", o);
        }
    }

    // Max mana and regen as MagicController works them out, each source added in turn (the example run in this process).
    [Collection("InProcess")]
    public class ManaRuleTests
    {
        [Fact]
        public void PoolAndRegenSources()
        {
            var h = Play.Boot();
            try
            {
                var mc = MagicController.Instance;
                var p = Player.m_localPlayer;
                Progression.ChooseNative(Element.Fire);
                float env = Conditions.RegenMult(p);
                void Step(string cmd) { h.Run(cmd); h.Run("wait 1"); }
                void Is(float max, float regen)
                {
                    Assert.Equal(max, mc.MaxMana(), 3);
                    Assert.Equal(regen * env, mc.ManaRegen(p), 3);
                }
                Is(60f, 1f);
                mc.Data.core = new[] { 2, 3, 0 };
                Step("wait 0");
                Is(76f, 1.3f);
                Step("give GaldrFood_Meadows 2");
                Step("use GaldrFood_Meadows");
                Is(96f, 1.15f * 1.3f);
                Step("give GaldrCharm");
                Step("equip GaldrCharm");
                Is(96f, 1.15f * 1.4f);
                Step("give HelmetMage");
                Step("equip HelmetMage");
                Is(96f, 1.15f * 1.5f);
                Step("rest");
                Is(96f, 1.15f * 1.5f * 1.5f);
                Step("give MagicallyStuffedShroom");
                Step("use MagicallyStuffedShroom");
                Is(156f, 1.15f * 1.5f * 1.5f);

                // Regen fills the pool frame by frame, a quarter as fast for 1.5 s after a cast.
                float r = mc.ManaRegen(p);
                mc.Mana = 10f;
                h.Run("wait 1");
                Assert.Equal(10f + r, mc.Mana, 1);
                h.Run("key Mouse3 down");
                h.Run("key Alpha1");
                h.Run("key Mouse3 up");
                float after = mc.Mana;
                h.Run("wait 1");
                Assert.Equal(after + r * 0.25f, mc.Mana, 1);
                mc.Mana = 155f;
                h.Run("wait 1");
                Assert.Equal(156f, mc.Mana);
            }
            finally { h.Run("quit"); }
        }
    }
}
