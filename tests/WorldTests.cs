using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace Galdr.Tests
{
    public class WorldTests
    {
        const string Fire = "console devcommands; console god; key K; click Fire; click Choose; key K; ";
        const string Bolt = "mouse 3 down; key Alpha1; mouse 3 up; wait 2; ";

        // J18: a rune stone pays once, the first hit of a cast pays, a kill the spell took part in pays by the creature's
        // land, a boss pays more the first time.
        [Fact]
        public void KnowledgeForDeeds()
        {
            string o = Play.Run(Fire + "read; key Escape; wait 2; read; key Escape; wait 2; aim Skeleton; " + Bolt + "wait 1; kill Skeleton; wait 2; "
                + "spawn Eikthyr; aim Eikthyr; console galdr cd; " + Bolt + "kill Eikthyr; wait 2; "
                + "spawn Eikthyr; aim Eikthyr; console galdr cd; " + Bolt + "kill Eikthyr; wait 2");
            Assert.Single(Regex.Matches(o, @"\+10 Knowledge \(runestone\)"));
            Assert.Contains("message: TopLeft: +1 Knowledge (spells)", o);
            Assert.Contains("message: TopLeft: +4 Knowledge (kill)", o);
            Assert.Contains("message: TopLeft: +80 Knowledge (Eikthyr, first victory)", o);
            Assert.Contains("message: TopLeft: +20 Knowledge (Eikthyr)", o);
        }

        // J25: after the first boss, rune foes roll (RuneFoes 20 makes it sure): a ward, a mana eater that burns mana on
        // its hits, a silencer that cuts mana regen; killing one pays three times.
        [Fact]
        public void RuneFoes()
        {
            string o = Play.Run(Fire + "console setkey defeated_eikthyr; spawn Wraith; wait 3; creatures 5; move 0 0 30; spawn Draugr; spawn Greydwarf_Shaman; "
                + "wait 1.5; creatures 5; key K; click Core; screen; key K; aim Draugr; " + Bolt + "kill Draugr; wait 2", args: "--set \"8. Foes/RuneFoes=20\"");
            Assert.Contains("Wraith<color=#6fa8ff> (mana eater)</color> (Wraith)", o);
            Assert.Contains("message: TopLeft: The mana eater burned your mana", o);
            Assert.Contains("Draugr<color=#ffc860> (runebound)</color> (Draugr)", o);
            Assert.Contains("Greydwarf Shaman<color=#b8bcc4> (silencer)</color>", o);
            Assert.Contains("regen <color=orange>0.2/s</color> | <color=#F25C45>silencer nearby −80%</color>", o);
            Assert.Contains("message: TopLeft: +21 Knowledge (kill)", o);
        }

        // J26: a raised draugr follows its caster, stays on E, follows again, goes on Shift+E; Hel's gate's skeletons
        // leave when their time is up.
        [Fact]
        public void Summons()
        {
            string o = Play.Run(Tree.Start + "console god; console setkey defeated_dragon; " + Tree.Open("Curse", "Life Drain", "Dread", "Raise Draugr", "Hel's Gate")
                + Tree.Cast("Raise Draugr") + "creatures 5; interact Draugr; move 8 0 0; wait 2; creatures 12; interact Draugr; wait 2; creatures 12; "
                + "interact alt Draugr; creatures 12; " + Tree.Cast("Hel's Gate") + "creatures 12; wait 20; creatures 12", args: Tree.Args);
            Assert.Matches(@"Draugr \(Draugr\) level 1 hp [\d.]+/\d+ speed 2 at [\d.]+ m tamed following Player", o);
            Assert.Contains("message: TopLeft: Draugr stays here", o);
            Assert.Matches(@"Draugr \(Draugr\) level 1 hp [\d.]+/\d+ speed 2 at 8\.\d m tamed\n", o);
            Assert.Contains("message: TopLeft: Draugr follows you", o);
            Assert.Contains("message: TopLeft: Draugr is dismissed", o);
            Assert.Equal(3, Regex.Matches(o, @"Skeleton Friendly \(Skeleton_Friendly\) .* tamed following Player").Count);
            Assert.Contains("no one within 12 m", o.Substring(o.LastIndexOf("Skeleton_Friendly")));
        }

        // J27: bosses that other mods add are found (phases merged, another form of a known one and an early one without
        // a trophy left out); a tier gate set to such a boss opens when it falls, and it pays the eighth boss's reward,
        // more the first time.
        [Fact]
        public void ModdedBossesAndGates()
        {
            string o = Play.Run("modboss Jotunn_p1 defeated_jotunn_p1 8; modboss Jotunn_p2 defeated_jotunn 8 TrophyJotunn; modboss Frostbeast defeated_frostbeast 3; "
                + "modboss ElderTwin defeated_eldertwin 9 TrophyTheElder; world; " + Tree.Start + "console god; " + Tree.Open("Ignite", "Blast")
                + "key K; click Blast; screen; key K; spawn Jotunn_p2; aim Jotunn_p2; " + Bolt + "kill Jotunn_p2; key K; " + Tree.Open("Blast")
                + "wait 2; spawn Jotunn_p2; aim Jotunn_p2; console galdr cd; " + Bolt + "kill Jotunn_p2; wait 2",
                args: "--menu " + Tree.Args + " --set \"4. Prices/BossForT3=defeated_jotunn\"");
            Assert.Contains("Bosses beyond the first seven: Jotunn_p2 (defeated_jotunn_p1, defeated_jotunn, TrophyJotunn, order 8) (last known order 7)", o);
            Assert.Contains("Boss Frostbeast (defeated_frostbeast, order 3) has no trophy and comes before the last Forsaken — not counted", o);
            Assert.Contains("Boss ElderTwin (defeated_eldertwin) is another form of a known Forsaken (TrophyTheElder)", o);
            Assert.Contains("text: Jotunn p2", o);
            Assert.Single(Regex.Matches(o, "message: Unlock: New spell - Blast"));
            Assert.True(o.IndexOf("New spell - Blast") > o.IndexOf("killed Jotunn_p2"));
            Assert.Matches(@"message: TopLeft: \+1200 Knowledge \(Jotunn p2, first victory\)\n(.*\n)*message: TopLeft: \+300 Knowledge \(Jotunn p2\)\n", o);
        }

        // J43: a cast's effects go out as Galdr_Fx and are played: the bolt's light in flight, then the staff's explosion and
        // the burning; a vanilla effect shown by name.
        [Fact]
        public void CastEffectsPlay()
        {
            string o = Play.Run(Fire + "aim Greydwarf; mouse 3 down; key Alpha1; mouse 3 up; wait 0.2; screen; wait 2; screen; console galdr fx fx_fenring_icenova; screen");
            var screens = o.Split("status: ").Skip(1).ToList();
            Assert.Contains("light: GaldrFx", screens[0]);
            Assert.DoesNotContain("fx_fireball_staff_explosion", screens[0]);
            Assert.Contains("fx_fireball_staff_explosion", screens[1]);
            Assert.Contains("vfx_Burning", screens[1]);
            Assert.Contains("fx_fenring_icenova", screens[2]);
        }
    }

    // Rewards: amounts by stars and bosses, healing allies in steps with the rest kept, one message per batch.
    [Collection("InProcess")]
    public class RewardRuleTests
    {
        [Fact]
        public void AmountsAndBatching()
        {
            var h = Play.Boot();
            try
            {
                var d = MagicController.Instance.Data;
                float Gain(System.Action a) { float k = d.knowledge; a(); return d.knowledge - k; }
                h.Run("wait 2");
                Assert.Equal(5f, Gain(() => { Rewards.Add(2f, "a"); Rewards.Add(3f, "b"); }));
                Assert.DoesNotContain("Knowledge", h.Run("wait 1"));
                Assert.Contains("message: TopLeft: +5 Knowledge (b)", h.Run("wait 1"));
                Assert.Equal(2f, Gain(() => Rewards.OnKill(1f, GaldrConfig.Meadows, 1, -1)));
                Assert.Equal(4f, Gain(() => Rewards.OnKill(1f, GaldrConfig.Meadows, 2, -1)));
                Assert.Equal(3f, Gain(() => Rewards.OnKill(0.5f, GaldrConfig.Meadows, 3, -1)));
                Assert.Equal(40f, Gain(() => Rewards.OnKill(0.5f, -1, 1, 0)));
                Assert.Equal(20f, Gain(() => Rewards.OnKill(1f, -1, 1, 0)));
                Assert.Equal(1200f, Gain(() => Rewards.OnKill(1f, -1, 1, 9)));
                Assert.Equal(0f, Gain(() => Rewards.OnHealedAlly(500f)));
                GaldrConfig.HealPerKnowledge.Entry.Value = 50f;
                Assert.Equal(2f, Gain(() => Rewards.OnHealedAlly(130f)));
                Assert.Equal(1f, Gain(() => Rewards.OnHealedAlly(20f)));
            }
            finally { GaldrConfig.HealPerKnowledge.Entry.Value = 0f; h.Run("quit"); }
        }
    }

    // Summons: another player's summon is hostile only while both have PvP on; one's own never is; a summon goes when its
    // time is up.
    [Collection("InProcess")]
    public class SummonRuleTests
    {
        [Fact]
        public void HostilityAndExpiry()
        {
            var h = Play.Boot();
            try
            {
                var me = Player.m_localPlayer;
                var other = (Player)GameHost.Spawn("Player", new UnityEngine.Vector3(40f, 0f, 0f));
                other.SetPlayerID(77, "Astrid");
                var theirs = Summons.Spawn(other, new[] { "Skeleton" }, new UnityEngine.Vector3(40f, 0f, 2f), 0f, 60f);
                var mine = Summons.Spawn(me, new[] { "Skeleton" }, new UnityEngine.Vector3(2f, 0f, 2f), 0f, 2f);
                Assert.Equal(77, Summons.OwnerOf(theirs));
                Assert.False(Combat.IsEnemy(theirs, me));
                h.Run("pvp on");
                Assert.False(Summons.Hostile(theirs, me));
                other.SetPVP(true);
                Assert.True(Summons.Hostile(theirs, me) && Combat.IsEnemy(theirs, me) && BaseAI.IsEnemy(theirs, me));
                Assert.False(Summons.Hostile(mine, me));
                Assert.True(Summons.Hostile(mine, theirs));
                h.Run("wait 1");
                Assert.True(mine != null);
                h.Run("wait 2.5");
                Assert.True(mine == null && theirs != null);
            }
            finally { h.Run("quit"); }
        }
    }
}
