using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

namespace Galdr.Tests
{
    // One example as a person plays it in a terminal: commands in, and the lines it printed, read up to the one awaited.
    public sealed class Side
    {
        readonly Process _p;
        readonly List<string> _lines = new List<string>();
        int _pos;

        public Side(string args)
        {
            _p = Play.Start(args);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public Side Send(string commands)
        {
            foreach (var c in commands.Split("; ", StringSplitOptions.RemoveEmptyEntries)) _p.StandardInput.WriteLine(c);
            return this;
        }

        // What was printed from the last awaited line up to the first that holds the text.
        public string Expect(string text, int seconds = 60)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(50))
                lock (_lines)
                {
                    int i = _lines.FindIndex(_pos, l => l.Contains(text));
                    if (i < 0) continue;
                    string got = string.Join("\n", _lines.Skip(_pos).Take(i + 1 - _pos));
                    _pos = i + 1;
                    return got;
                }
            lock (_lines) throw new TimeoutException("no \"" + text + "\" in:\n" + string.Join("\n", _lines));
        }

        public string All() { lock (_lines) return string.Join("\n", _lines); }

        public void Quit()
        {
            try { Send("quit"); _p.StandardInput.Close(); } catch (IOException) { }
            if (!_p.WaitForExit(20000)) _p.Kill(true);
        }
    }

    // Two examples on 127.0.0.1: Astrid hosts on a free port, Bjorn joins her.
    public sealed class Duo : IDisposable
    {
        public readonly Side Host, Join;

        public Duo(string hostArgs = "", string joinArgs = "")
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string game = Play.NewGame();
            Host = new Side("Astrid --dir \"" + Path.Combine(game, "host") + "\" --host " + port + " " + hostArgs);
            Host.Expect("ready:");
            Join = new Side("Bjorn --dir \"" + Path.Combine(game, "join") + "\" --join 127.0.0.1:" + port + " " + joinArgs);
            Join.Expect("ready:");
            Host.Send(Safe);
            Join.Send(Safe);
        }

        const string Safe = "console devcommands; console god";
        public const string Cast = "key Mouse3 down; key Alpha1; key Mouse3 up";
        public static string Choose(string element) => "key K; click " + element + "; click Choose; click Close; ";

        public void Dispose()
        {
            Join.Quit();
            Host.Quit();
        }
    }

    public class MultiplayerTests
    {
        // J15: Bjorn's spark leaves a lightning mark, Astrid's curse turns it into blight: a combo with each other on both.
        [Fact]
        public void ComboAcrossPlayers()
        {
            using var d = new Duo();
            d.Host.Send(Duo.Choose("Dark") + "move 9 0 6; aim Greydwarf");
            d.Join.Send(Duo.Choose("Lightning") + "move 10 0 8; aim Greydwarf; " + Duo.Cast);
            d.Host.Expect("damage:");
            d.Host.Send(Duo.Cast);
            Assert.Contains("Together with Bjorn: Blight!", d.Host.Expect("Blight"));
            Assert.Contains("Together with Astrid: Blight!", d.Join.Expect("Blight"));
        }

        // J17: Bjorn's ice shard slows Astrid's greydwarf where it is owned (her game); his copy only follows its health.
        [Fact]
        public void EffectAppliedByTargetsOwner()
        {
            using var d = new Duo();
            d.Join.Send(Duo.Choose("Ice") + "move 10 0 8; aim Greydwarf; " + Duo.Cast);
            d.Host.Expect("damage:");
            d.Host.Send("creatures 40");
            d.Join.Send("creatures 40");
            string host = d.Host.Expect("Greydwarf (Greydwarf)"), join = d.Join.Expect("Greydwarf (Greydwarf)");
            Assert.Matches(@"hp 3\d\.\d/40 speed 1\.7 ", host.Split('\n').Last());
            string hp = host.Split("hp ")[1].Split(' ')[0];
            Assert.Contains("hp " + hp + " speed 2 ", join.Split('\n').Last());
        }

        // J18: Bjorn hit the greydwarf, Astrid kills it: the kill's credit reaches Bjorn, she gets none.
        [Fact]
        public void KillCreditReachesHelper()
        {
            using var d = new Duo();
            d.Join.Send(Duo.Choose("Lightning") + "move 10 0 8; aim Greydwarf; " + Duo.Cast);
            d.Host.Expect("damage:");
            d.Host.Send("kill Greydwarf");
            d.Host.Expect("killed Greydwarf");
            Assert.Matches(@"\+\d+ Knowledge \(kill\)", d.Join.Expect("(kill)"));
            Assert.DoesNotContain("(kill)", d.Host.All());
        }

        // J43: Astrid's curse on the greydwarf is drawn in Bjorn's game too.
        [Fact]
        public void EffectsShownOnOtherPeer()
        {
            using var d = new Duo();
            d.Join.Send("move 10 0 9; effects 40");
            Assert.Contains("no effects", d.Join.Expect("effects"));
            d.Host.Send(Duo.Choose("Dark") + "move 9 0 6; aim Greydwarf; " + Duo.Cast);
            d.Host.Expect("«curse»");
            d.Join.Send("wait 0.5; effects 40");
            Assert.Contains("GaldrCurse", d.Join.Expect("effects"));
        }

        // J35: the host's balance is what the joining player's tree shows (Spark power 40 → damage 20, not 5.5).
        [Fact]
        public void JoiningPlayerUsesHostBalance()
        {
            using var d = new Duo("--set \"6. Spell 1_1/Power=40\"");
            d.Join.Send("key K; click Lightning; click Choose; screen");
            Assert.Contains("Damage: <color=orange>20</color>", d.Join.Expect("Damage:"));
            Assert.Contains("Balance received from the server", d.Join.All());
        }
    }

    public class MultiplayerSlowTests
    {
        // J29: the host's book keeper sends the raven to the joining player, away from the host's book; he picks it up.
        [Fact]
        public void KeeperGivesJoiningPlayerABook()
        {
            using var d = new Duo();
            d.Join.Send("move 40 0 -30");
            Assert.Contains("hugin: Galdrabók:", d.Join.Expect("Galdrabók:"));
            d.Host.Expect("a raven brought the book to player Bjorn");
            d.Join.Send("interact GaldrBook");
            d.Join.Expect("Added Galdrabók");
        }

        // J34: a player whose game has no Galdr is named to the host once the grace is over; he sees her version.
        [Fact]
        public void HandshakeWarnsOfPeerWithoutPlugin()
        {
            using var d = new Duo(joinArgs: "--no-galdr");
            d.Join.Send("peers galdr_ver");
            Assert.Contains("player Astrid id", d.Join.Expect("galdr_ver = \"1.0.0\""));
            Assert.Contains("Bjorn plays without Galdr", d.Host.Expect("without Galdr"));
        }
    }

    // The rules behind the jobs above, reached in one game: each payload written by the sender and read by the handler.
    [Collection("InProcess")]
    public class SyncRuleTests
    {
        static void InWorld(Action<Host, Player> test)
        {
            var h = Play.Boot();
            try { test(h, Player.m_localPlayer); }
            finally { ZNet.m_isServer = true; h.Run("quit"); }
        }

        // Each game here starts its clock at 0 again, which a running game never does: a time the plug-in keeps follows it.
        static void ClockBack(Type t, string field)
        {
            t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
        }

        static Player Other(string name, float x)
        {
            long id = Guid.NewGuid().GetHashCode() & 0x7fffffff;   // the plug-in's checks remember players for the whole process
            var p = GameHost.SpawnObject("Player", new Vector3(x, 0f, 3f)).GetComponent<Player>();
            p.SetPlayerID(id, name);
            return p;
        }

        // J35: the host's answer overrides local balance only from the server peer; another version is told.
        [Fact]
        public void BalanceComesOnlyFromServer()
        {
            InWorld((h, me) =>
            {
                var power = SpellDefs.Get("1_1").CfgPower;
                h.Run("config 6. Spell 1_1/Power = 40");
                ZPackage answer = null;
                long from = 0;
                ZRoutedRpc.instance.Register<ZPackage>(Net.RpcCfg, (s, p) => { from = s; answer = p; });
                var ask = new ZPackage();
                ask.Write("1.0.0");
                ConfigSync.OnRequest(ZNet.GetUID(), ask);   // this game as the host answers itself
                Net.Register();
                h.Run("config 6. Spell 1_1/Power = 11");
                ZNet.m_isServer = false;                    // and now takes the answer as a client
                ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = from, m_server = true });
                ConfigSync.OnConfig(from + 1, new ZPackage(answer.GetArray()));
                Assert.Equal(11f, power.Value);
                ConfigSync.OnConfig(from, new ZPackage(answer.GetArray()));
                Assert.Equal(40f, power.Value);
                Assert.Equal(11f, power.Entry.Value);
                Assert.DoesNotContain("The server has Galdr", h.Run("wait 0.1"));
                var old = new ZPackage();
                old.Write(0);
                old.Write("0.9.0");
                ConfigSync.OnConfig(from, new ZPackage(old.GetArray()));
                Assert.Equal(11f, power.Value);
                Assert.Contains("The server has Galdr 0.9.0, you have 1.0.0", h.Run("wait 0.1"));
            });
        }

        // J34: another version is named at the next check, a missing one not yet (the grace).
        [Fact]
        public void HandshakeWaitsOutMissingVersion()
        {
            InWorld((h, me) =>
            {
                ClockBack(typeof(VersionCheck), "_next");
                Other("Ulf", 3f).GetNview().GetZDO().Set("galdr_ver", "0.9.0");
                Other("Eirik", -3f);
                string soon = h.Run("wait 11");
                Assert.Contains("Ulf has Galdr 0.9.0, you have 1.0.0", soon);
                Assert.DoesNotContain("Eirik", soon);
            });
        }

        // J17: control magic on another player lasts PvpControl (0.5) as long, and a second root soon after only slows.
        [Fact]
        public void ControlOnPlayersIsShortened()
        {
            InWorld((h, me) =>
            {
                var ulf = Other("Ulf", 3f);
                var st = GaldrStatus.Of(ulf);
                float speed = ulf.m_speed;
                Net.Effect(ulf, EffectType.Root, 4f, 0f);
                h.Run("wait 1.5");
                Assert.Equal(0f, ulf.m_speed);
                h.Run("wait 1");
                Assert.False(st.IsRooted);
                Net.Effect(ulf, EffectType.Root, 4f, 0f);
                h.Run("wait 0.2");
                Assert.False(st.IsRooted);
                Assert.Equal(speed * 0.6f, ulf.m_speed, 3);
            });
        }

        // J18: a kill pays who is on its list; the rest only while marked active and within 30 m, at the assist share; a burn alone puts its caster on the list.
        [Fact]
        public void KillCreditAndAssistShare()
        {
            InWorld((h, me) =>
            {
                ClockBack(typeof(Rewards), "_activeUntil");
                h.Run("wait 3");
                var near = me.transform.position + Vector3.forward * 10f;
                var far = me.transform.position + Vector3.forward * 40f;
                float Paid(long who, Vector3 at, float share)
                {
                    Net.Kill(new Dictionary<long, float> { { who, 1f } }, 8, 1, -1, at, share);
                    var m = System.Text.RegularExpressions.Regex.Match(h.Run("wait 3"), @"\+(\d+) Knowledge \(kill\)");
                    return m.Success ? float.Parse(m.Groups[1].Value) : 0f;
                }
                float full = Paid(me.GetPlayerID(), far, 0.5f);
                Assert.True(full > 0f);
                Assert.Equal(0f, Paid(12, near, 0.5f));
                Rewards.MarkActive();
                Assert.Equal(0f, Paid(12, far, 0.5f));
                Assert.Equal(Mathf.Round(full * 0.5f), Paid(12, near, 0.5f));
                var dwarf = GameHost.Spawn("Greydwarf", near);
                Net.Effect(dwarf, EffectType.Burn, 2f, 1f);
                h.Run("wait 0.2");
                Assert.True(GaldrStatus.Of(dwarf).Attackers.ContainsKey(me.GetPlayerID()));
            });
        }
    }
}
