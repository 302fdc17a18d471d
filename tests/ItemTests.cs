using Xunit;

namespace Galdr.Tests
{
    public class ItemTests
    {
        const string Fire = "key K; click Fire; click Choose; key Escape; ";

        // J19: the plug-in's items have recipes at their stations; food raises the mana pool, a potion restores mana once a minute,
        // a mead pays knowledge, a manual teaches a trick, and chests hold notes.
        [Fact]
        public void MagicItemsCraftedUsedAndLooted()
        {
            string o = Play.Run(Fire + "give Dandelion 8; craft GaldrFood_Meadows; craft GaldrPotion1; build piece_cauldron; give Honey 1; "
                + "craft GaldrPotion1; craft GaldrCharm; give GaldrPotion1; console devcommands; console galdr mana 10; use GaldrFood_Meadows; "
                + "use GaldrPotion1; screen; use GaldrPotion1; console galdr mana; give GaldrMead1; use GaldrMead1; wait 2; "
                + "give GaldrTrick_meteor; use GaldrTrick_meteor; interact TreasureChest_meadows; screen", args: "--set \"7. Galdrabok/NotesChance=1\"");
            Assert.Contains("crafted 1 GaldrFood_Meadows (Dandelion Brew)", o);
            Assert.Contains("needs a cauldron nearby", o);
            Assert.Contains("crafted 1 GaldrPotion1 (Minor Mana Potion)", o);
            Assert.Contains("needs workbench level 2", o);
            Assert.Contains("text: 50\n", o);
            Assert.Contains("Too soon, 60 s more", o);
            Assert.Contains("Mana: 80 / 80", o);
            Assert.Contains("+25 Knowledge (minor mead of wisdom)", o);
            Assert.Contains("Technique learned: «Shattered Meteor»", o);
            Assert.Matches("Chest: .*Old Notes", o);
        }

        // J20: the game's staffs become Galdr staffs, their own recipes are off, and a staff in hand does not swing;
        // a staff's description keeps its Galdr lines, in the language chosen.
        [Fact]
        public void VanillaStavesConvertedAndSilent()
        {
            string o = Play.Run("console devcommands; console god; craft StaffFireball; give StaffLightning; equip StaffLightning; inventory; attack Greydwarf; "
                + "tooltip Galdr_StaffFireball; config Язык = ru; tooltip Galdr_StaffFireball");
            Assert.Contains("the recipe for StaffFireball is not offered", o);
            Assert.Contains("Galdr_StaffFireball (Staff fireball) x1", o);
            Assert.Contains("Galdr_StaffLightning (Staff lightning) x1 equipped", o);
            Assert.Contains("A Galdr staff does not strike, it listens.", o);
            Assert.Contains("Greydwarf: hp 40", o);
            Assert.Contains("<color=#ffca5e>Galdr:</color> Fire spells <color=orange>+20%</color> power while in hand\nIt does not strike.", o);
            Assert.Contains("<color=#ffca5e>Гальдр:</color> стихия «Огонь»: сила <color=orange>+20%</color>, пока посох в руках", o);
        }

        // J24: the altar is built with the hammer and opens the tree; trophies pay by biome, ten times for the first of a kind,
        // boss trophies are refused.
        [Fact]
        public void RuneAltarTakesTrophies()
        {
            string o = Play.Run("console devcommands; console god; " + Fire + "build galdr_runealtar; interact galdr_runealtar; screen; key Escape; use TrophyGreydwarf on galdr_runealtar; wait 2; "
                + "use TrophyGreydwarf on galdr_runealtar; wait 2; give TrophyDraugr; use TrophyDraugr on galdr_runealtar; wait 2; "
                + "give TrophyEikthyr; use TrophyEikthyr on galdr_runealtar; inventory");
            Assert.Contains("built galdr_runealtar", o);
            Assert.Contains("text: Knowledge", o);
            Assert.Contains("+40 Knowledge (new trophy)", o);
            Assert.Contains("+4 Knowledge (trophy)", o);
            Assert.Contains("+70 Knowledge (new trophy)", o);
            Assert.Contains("The altar will not accept the trophy", o);
            Assert.Contains("TrophyEikthyr (Trophy eikthyr) x1", o);
        }
    }
}
