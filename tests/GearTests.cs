using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

namespace Galdr.Tests
{
    public class GearTests
    {
        // J21: the third fire word opens the weapon rune; cast key + 0, the pad's modifier + A and cast key + Shift+1 inscribe it
        // for mana with a status icon; each blow adds fire, and the rune fades after its blows.
        [Fact]
        public void WeaponRuneOnBlows()
        {
            string o = Play.Run("console devcommands; console god; console galdr knowledge 5000; key K; click Fire; click Choose; "
                + "click Ignite; click Unlock; click Blast; click Unlock; click Close; key Mouse3 down; key Alpha0; key Mouse3 up; screen; "
                + "attack Greydwarf; attack Greydwarf; wait 1; pad LBumper down; pad A; pad LBumper up; wait 2.5; "
                + "key Mouse3 down; key LeftShift down; key Alpha1; key LeftShift up; key Mouse3 up",
                args: "--set \"4. Prices/Threshold=0\" --set \"4. Prices/BossForT3=\" --set \"5. Effects/RuneHits=2\"");
            // After the fade, the pad and Shift+1 inscribe it again.
            Assert.Matches(@"Rune of Fire has faded\n(.*\n)*message: TopLeft: Rune of Fire: the next 2 blows\n(.*\n)*message: TopLeft: Rune of Fire: the next 2 blows", o);
            Assert.Contains("text: Rune of Fire 60s", o);
            Assert.Contains("text: 40\n", o);
            // A club's 12 and the rune's least 3 fire, half again on a greydwarf: 40 − 12 − 4.5.
            Assert.Contains("Greydwarf: hp 24", o);
        }

        // J22: a full bronze set makes fire spells stronger, cheaper and quicker (the tree's card), and the pieces say so.
        [Fact]
        public void ArmourSetOnSpellCard()
        {
            string o = Play.Run("key K; click Fire; click Choose; key Escape; tooltip ArmorBronzeChest; give HelmetBronze; give ArmorBronzeChest; "
                + "give ArmorBronzeLegs; equip HelmetBronze; equip ArmorBronzeChest; equip ArmorBronzeLegs; wait 1; key K; screen");
            Assert.Contains("fire <color=orange>+5%</color> power. Three pieces of the set: the element's spells cost 15% less, cooldown −10%", o);
            Assert.Contains("text: Damage: <color=orange>5.2</color> | Mana: <color=orange>8.5</color> | Cooldown: <color=orange>1.8 s</color>", o);
            Assert.Contains("Armor: power +15%, mana −15%", o);
        }

        // J23: a worn focus shows on the spell card, and a dark focus gives mana back on a kill.
        [Fact]
        public void FocusPowerAndKillMana()
        {
            string o = Play.Run("console devcommands; console god; key K; click Dark; click Choose; key Escape; give GaldrFocus_Dark1; "
                + "equip GaldrFocus_Dark1; wait 1; key K; screen; key Escape; aim Greydwarf; key Mouse3 down; key Alpha1; key Mouse3 up; "
                + "wait 1; console galdr mana 0; kill Greydwarf; screen");
            Assert.Contains("focus +20%", o);
            Assert.Matches(@"killed Greydwarf\n(.*\n)*text: 3\n", o);
        }
    }

    [Collection("InProcess")]
    public class GearRuleTests
    {
        static Host World(params string[] commands)
        {
            var h = Play.Boot();
            _cheat = Terminal.m_cheat;
            foreach (var c in new[] { _cheat ? "" : "console devcommands", "console god", "key K", "click Fire", "click Choose", "key Escape" }.Concat(commands)) h.Run(c);
            return h;
        }

        // Quits, leaving the console's dev commands as they were found (they outlive a game, as in Valheim).
        static void Quit(Host h)
        {
            h.Run("quit");
            Terminal.m_cheat = _cheat;
        }

        static bool _cheat;

        static Player Me => Player.m_localPlayer;

        static void Near(float[] want, params float[] got) => Assert.Equal(want, got.Select(x => (float)System.Math.Round(x, 3)).ToArray());
        static MagicController Mc => MagicController.Instance;

        // Health a blow of the player's takes off, the rune's share included.
        static float Blow(Host h, Character t, float blunt, Skills.SkillType skill = Skills.SkillType.Clubs)
        {
            float hp = t.GetHealth();
            var hit = new HitData { m_point = t.GetCenterPoint(), m_skill = skill };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(Me);
            t.Damage(hit);
            h.Step(2);
            return hp - t.GetHealth();
        }

        static void Open(Element e, int tier) { for (int i = 1; i <= tier; i++) Mc.Data.Get(SpellDefs.Get(e, i).Id, true).unlocked = true; }

        // The rune's share is 15% of the blow plus 3% a tier past the third, at least 3; magic blows get none; lightning leaps to a
        // foe within 5 m for 120% (80% on the one struck when alone); dark adds half as spirit and gives 2 mana back.
        [Fact]
        public void RuneHitBonus()
        {
            var h = World();
            try
            {
                foreach (var c in Character.GetAllCharacters().ToArray()) if (c != Me) GameHost.Kill(c);
                Open(Element.Fire, 3);
                Open(Element.Lightning, 3);
                Open(Element.Dark, 3);
                Assert.Equal("log.rune_locked", WeaponRunes.Inscribe(Me, Element.Ice));
                Mc.Mana = 60f;
                Assert.Equal("log.rune", WeaponRunes.Inscribe(Me, Element.Fire));
                Assert.Equal(40f, Mc.Mana, 1);
                var troll = GameHost.Spawn("Troll", new Vector3(0f, 0f, 30f));
                Assert.Equal(115f, Blow(h, troll, 100f), 1);
                Assert.Equal(13f, Blow(h, troll, 10f), 1);
                Assert.Equal(100f, Blow(h, troll, 100f, Skills.SkillType.ElementalMagic), 1);
                Open(Element.Fire, 5);
                Assert.Equal(121f, Blow(h, troll, 100f), 1);
                Assert.Equal(17, WeaponRunes.HitsLeft);

                h.Run("wait 2.1");
                Assert.Equal("log.rune", WeaponRunes.Inscribe(Me, Element.Lightning));
                troll = GameHost.Spawn("Troll", new Vector3(30f, 0f, 0f));
                Assert.Equal(112f, Blow(h, troll, 100f), 1);
                var near = GameHost.Spawn("Troll", new Vector3(33f, 0f, 0f));
                Assert.Equal(100f, Blow(h, troll, 100f), 1);
                Assert.Equal(18f, near.GetMaxHealth() - near.GetHealth(), 1);

                h.Run("wait 2.1");
                Assert.Equal("log.rune", WeaponRunes.Inscribe(Me, Element.Dark));
                troll = GameHost.Spawn("Troll", new Vector3(-30f, 0f, 0f));
                Mc.Mana = 10f;
                Assert.Equal(107.5f, Blow(h, troll, 100f), 1);
                Assert.Equal(12f, Mc.Mana, 0);
            }
            finally { Quit(h); }
        }

        // Each piece of an element's set adds 5% to its spells (a hybrid counts its better element), three make them 15% cheaper
        // and 10% quicker and ward 5% a piece against others' spells of it; a mage piece adds 3% to all, 10% regen, 3% ward against
        // any spell and 1% of spell damage dealt as mana.
        [Fact]
        public void SetBonuses()
        {
            var h = World("give HelmetBronze", "give ArmorBronzeChest", "give ArmorBronzeLegs", "give HelmetMage", "give HelmetTrollLeather",
                "equip HelmetBronze", "equip ArmorBronzeChest", "equip ArmorBronzeLegs", "wait 0.6");
            try
            {
                SpellDef fire = SpellDefs.Get(Element.Fire, 1), ice = SpellDefs.Get(Element.Ice, 1), storm = SpellDefs.Hybrid(0);
                Assert.Equal(0.85f, ArmorSets.WardMult(Me, DmgType.Fire), 3);
                Near(new[] { 1f, 1f, 1f, 1f, 1f }, ArmorSets.PowerMult(ice), ArmorSets.ManaMult(ice), ArmorSets.CooldownMult(ice), ArmorSets.WardMult(Me, DmgType.Frost), ArmorSets.WardMult(Me, null));
                Assert.Equal(0, ArmorSets.FullSetElement(Me, out int mage));
                Assert.Equal(0, mage);

                h.Run("equip HelmetTrollLeather");
                h.Run("wait 0.6");
                Assert.Equal(1.1f, ArmorSets.PowerMult(storm), 3);
                Near(new[] { 1f, 1f }, ArmorSets.ManaMult(fire), ArmorSets.CooldownMult(fire));
                Assert.Equal(-1, ArmorSets.FullSetElement(Me, out mage));

                h.Run("equip HelmetMage");
                h.Run("wait 0.6");
                Assert.Equal(1.13f, ArmorSets.PowerMult(fire), 3);
                Assert.Equal(1.03f, ArmorSets.PowerMult(ice), 3);
                Assert.Equal(0.1f, ArmorSets.RegenBonus(Me), 3);
                Assert.Equal(0.97f, ArmorSets.WardMult(Me, null), 3);
                Assert.Equal(-1, ArmorSets.FullSetElement(Me, out mage));
                Assert.Equal(1, mage);
                Mc.Mana = 10f;
                ArmorSets.OnSpellDamage(new CastContext { P = Me, D = fire }, 200f);
                Assert.Equal(12f, Mc.Mana, 3);
            }
            finally { Quit(h); }
        }

        // A focus strengthens its element (never tier 0) and shortens its cooldowns; it weakens its weak element unless the spell
        // also touches its own, takes power off every other element and slows regen.
        [Fact]
        public void FocusMaths()
        {
            var h = World("give GaldrFocus_Fire2", "give GaldrFocus_Life2", "give GaldrFocus_Lightning2", "give GaldrFocus_Dark2",
                "equip GaldrFocus_Fire2", "wait 0.6");
            try
            {
                SpellDef F(Element e, int t) => SpellDefs.Get(e, t);
                Near(new[] { 1.3f, 1f, 0.5f, 1f, 0.5f }, Foci.PowerMult(F(Element.Fire, 1)), Foci.PowerMult(F(Element.Fire, 0)),
                    Foci.PowerMult(F(Element.Ice, 1)), Foci.PowerMult(F(Element.Lightning, 1)), Foci.PowerMult(SpellDefs.Hybrid(2)));
                Near(new[] { 0.9f, 1f }, Foci.CooldownMult(F(Element.Fire, 3)), Foci.CooldownMult(F(Element.Ice, 3)));

                h.Run("equip GaldrFocus_Life2");
                h.Run("wait 0.6");
                Near(new[] { 1.35f, 0.75f, 1.35f }, Foci.PowerMult(F(Element.Life, 2)), Foci.PowerMult(F(Element.Fire, 2)), Foci.PowerMult(SpellDefs.Hybrid(4)));
                Assert.Equal(0f, Foci.RegenPenalty());

                h.Run("equip GaldrFocus_Lightning2");
                h.Run("wait 0.6");
                Assert.Equal(0.25f, Foci.RegenPenalty());

                h.Run("equip GaldrFocus_Dark2");
                h.Run("wait 0.6");
                Near(new[] { 1.3f, 0.7f }, Foci.PowerMult(SpellDefs.Hybrid(3)), Foci.PowerMult(F(Element.Life, 1)));
            }
            finally { Quit(h); }
        }
    }
}
