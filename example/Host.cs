// The start: lays out a game folder, has BepInEx's chain loader start the plug-in, and plays Valheim's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Host keeps one command table, one output buffer and a per-log memory of what was already
    /// reported. Every command advances the game through StandIn.Step, one Frame at a time, so
    /// input set before a Step is what the game reads on that frame. Run dispatches one typed line
    /// and then collects new game messages through News. Start must have built the Host before any
    /// command runs.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// At 30 frames a second, Wait(1f) runs 30 frames and Wait(0.5f) runs 15. In live mode each
        /// frame also sleeps (int)(33.33) = 33 ms.
        /// </summary>
        public const float Frame = 1f / 30f;
        /// <summary>
        /// Every number typed or printed goes through the invariant culture, so "1.5" parses and
        /// prints the same way on any machine locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string GameDir { get; }
        public string PlayerName { get; }
        /// <summary>
        /// Set only by Stop. Once it is true, Run no longer reads the game's logs, whose objects
        /// are gone by then.
        /// </summary>
        public bool Quit { get; private set; }
        /// <summary>
        /// Created in Start before the config is written, because its Url becomes the plug-in's
        /// StatsUrl setting.
        /// </summary>
        public Telemetry.Receiver Receiver { get; private set; }

        /// <summary>
        /// Cleared at the start of Run and Idle. Print adds one line per non-empty text, and the
        /// caller gets the text with the final newline trimmed.
        /// </summary>
        readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Holds, per log kind ("message", "chat" ...), the last entry already printed. Since
        /// searches for it to find what is new.
        /// </summary>
        readonly Dictionary<string, object> _seen = new Dictionary<string, object>();
        /// <summary>
        /// Keyed case-insensitively, so "KEY" and "key" both work. Each handler receives the whole
        /// split line with the command word at a[0], so arguments start at a[1].
        /// </summary>
        readonly Dictionary<string, Func<string[], string>> _commands;

        /// <summary>
        /// Typed lines map to calls. For example, "key W down" runs Press(KeyCode.W, "down"), and
        /// "interact alt Chest" runs Interact(true, "Chest"). "config Debug/StatsUrl = x=1" gives
        /// the spec "Debug/StatsUrl" and the value "x=1", because the second split stops at the
        /// first '='. A missing argument throws IndexOutOfRangeException, which Run reports as
        /// "missing arguments".
        /// </summary>
        Host(string gameDir, string playerName)
        {
            // Made absolute once, so the config path, the plug-in folder and the chain loader all
            // see the same full folder.
            GameDir = Path.GetFullPath(gameDir);
            PlayerName = playerName;
            _commands = new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["key"] = a => Press(Enum.Parse<KeyCode>(a[1], true), a.Length > 2 ? a[2] : "tap"),
                ["mouse"] = a => Press(KeyCode.Mouse0 + MouseButton(a[1]), a.Length > 2 ? a[2] : "click"),
                ["pointer"] = a => { StandIn.SetMouse(new Vector3(F(a[1]), F(a[2]), 0f)); Step(); return ""; },
                ["click"] = a => Click(Rest(a, 1)),
                ["wheel"] = a => { StandIn.SetScroll(F(a[1])); Step(); return ""; },
                ["pad"] = a => Press(PadKey(a[1]), a.Length > 2 ? a[2] : "tap"),
                ["stick"] = a => Stick(a[1], F(a[2]), F(a[3])),
                ["say"] = a => Say(Rest(a, 1)),
                ["mics"] = a => Mics(Rest(a, 1)),
                ["console"] = a => ConsoleLine(Rest(a, 1)),
                ["wait"] = a => { Wait(F(a[1])); return ""; },
                ["screen"] = a => Screen(),
                ["clipboard"] = a => "clipboard: " + GUIUtility.systemCopyBuffer,
                ["stats"] = a => "receiver " + Receiver.Url + " got:\n" + string.Join("\n", Receiver.Received(a.Length > 1 ? int.Parse(a[1], Inv) : 0)),
                ["world"] = a => StartWorld(),
                ["give"] = a => Give(a[1], a.Length > 2 ? int.Parse(a[2], Inv) : 1),
                ["inventory"] = a => Inventory(),
                ["use"] = a => UseItem(Rest(a, 1), false),
                ["equip"] = a => UseItem(Rest(a, 1), true),
                ["drop"] = a => Drop(Rest(a, 1)),
                ["craft"] = a => Craft(Rest(a, 1)),
                ["tooltip"] = a => Tooltip(Rest(a, 1)),
                ["attack"] = a => Attack(a.Length > 1 ? Rest(a, 1) : null),
                ["interact"] = a => Interact(a.Length > 1 && a[1] == "alt", a.Length > 1 ? Rest(a, a[1] == "alt" ? 2 : 1) : ""),
                ["build"] = a => Build(a[1]),
                ["read"] = a => Interact(false, "RuneStone"),
                ["kill"] = a => Kill(Rest(a, 1)),
                ["move"] = a => Move(new Vector3(F(a[1]), F(a[2]), F(a[3]))),
                ["spawn"] = a => Spawn(a[1]),
                ["creatures"] = a => Creatures(a.Length > 1 ? F(a[1]) : 30f),
                ["aim"] = a => AimAt(Rest(a, 1)),
                ["status"] = a => Status(),
                // As after sleeping or by a fire: the game's Rested status effect, given through the player's status effects.
                ["rest"] = a => { Me.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true); Step(); return "rested"; },
                // The game's PvP toggle.
                ["pvp"] = a => { Me.SetPVP(a[1] == "on"); Step(); return "PvP " + (Me.IsPVPEnabled() ? "on" : "off"); },
                ["modboss"] = a => ModBoss(a[1], a[2], int.Parse(a[3], Inv), a.Length > 4 ? a[4] : null),
                ["config"] = a => SetLive(Rest(a, 1).Split('=')[0].Trim(), Rest(a, 1).Split('=', 2)[1].Trim()),
                ["peers"] = a => Peers(a.Skip(1)),
                ["effects"] = a => Effects(a.Length > 1 ? F(a[1]) : 40f),
                ["quit"] = a => Stop(),
                ["help"] = a => "commands: " + string.Join(", ", _commands.Keys),
            };
        }

        /// <summary>
        /// Static, so the native-library resolver is added to the default load context only once
        /// per process, even if Start runs again.
        /// </summary>
        static bool _natives;

        /// <summary>Installs BepInEx and the plug-in in gameDir, starts them, shows the menu and (if asked) a world.
        /// Statistics go to the stand-in receiver on 127.0.0.1 (port 0: a free one), never to the plug-in's own address.</summary>
        public static Host Start(string gameDir, string playerName, bool world = true, int statsPort = 0)
        {
            // The order matters. The receiver must exist before its Url is written, and the files
            // and config must be in place before Chainloader.Start, since the plug-in reads them
            // as it starts.
            var h = new Host(gameDir, playerName);
            h.Receiver = new Telemetry.Receiver(statsPort);
            // The user data folder lives under the game folder, so each game folder keeps its own
            // saves.
            StandIn.DataPath = Path.Combine(h.GameDir, "userdata");
            h.Install();
            h.SetConfig("9. Debug", "StatsUrl", h.Receiver.Url);
            // Windows' own libraries (kernel32, winmm) are stand-ins beside the example: found there by any assembly.
            if (!_natives)
            {
                _natives = true;
                // A request for "winmm" or "kernel32.dll" becomes libwinmm.so or libkernel32.so
                // beside the executable. If that file is missing, IntPtr.Zero lets the normal
                // lookup fail, and the call throws DllNotFoundException.
                System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (asm, name) =>
                {
                    string so = Path.Combine(AppContext.BaseDirectory, "lib" + Path.GetFileNameWithoutExtension(name) + ".so");
                    return File.Exists(so) ? NativeLibrary.Load(so) : IntPtr.Zero;
                };
            }
            // The chain loader starts only after Install and SetConfig, and the game boots only
            // after that.
            Chainloader.Start(h.GameDir);
            GameHost.Boot();
            // Half a second is 15 frames of settling before an optional world start.
            h.Wait(0.5f);
            if (world) h.StartWorld();
            return h;
        }

        // BepInEx/plugins/Galdr: the plug-in, its native/ files and the language pack beside it.
        void Install()
        {
            // The source files are the ones beside the running executable.
            string from = AppContext.BaseDirectory, plugins = Path.Combine(GameDir, "BepInEx", "plugins");
            // The config folder is created even when the plug-in is left out, so SetConfig can
            // still write there.
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(plugins, "Galdr"));
            string dll = Path.Combine(plugins, "Galdr", "Galdr.dll");
            // With WithoutPlugin set, a Galdr.dll copied into a reused folder earlier is removed.
            // The native and language files are then not copied either.
            if (WithoutPlugin) { File.Delete(dll); return; }
            // Copied with overwrite, so a reused game folder always gets the current build.
            File.Copy(Path.Combine(from, "Galdr.dll"), dll, true);
            // Only *.dll files are taken from native, and their subfolders are kept. A missing
            // source folder is skipped by CopyDir.
            CopyDir(Path.Combine(from, "native"), Path.Combine(plugins, "Galdr", "native"), "*.dll");
            // The language pack goes beside the plug-in folder, not inside it, and every file is
            // taken.
            CopyDir(Path.Combine(from, "Galdr_VoiceEN"), Path.Combine(plugins, "Galdr_VoiceEN"), "*");
        }

        // Sets one value in the plug-in's config file before it starts, as a person editing the file would.
        public void SetConfig(string section, string key, string value) => SetConfig(GameDir, section, key, value);

        /// <summary>
        /// Static so it can run on a game folder before any Host exists. It edits the file line by
        /// line. The section header must match "[section]" exactly, or a new header is appended at
        /// the end.
        /// </summary>
        public static void SetConfig(string gameDir, string section, string key, string value)
        {
            string path = Path.Combine(gameDir, "BepInEx", "config", "com.galdr.voicemagic.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int sec = lines.IndexOf("[" + section + "]");
            if (sec < 0)
            {
                lines.Add("[" + section + "]");
                sec = lines.Count - 1;
            }
            // The section ends at the next line starting with '[', or at the end of the file when
            // there is none.
            int end = lines.FindIndex(sec + 1, l => l.StartsWith("["));
            // The key search covers only the lines inside the section. For the lines "[9. Debug]",
            // "StatsUrl = a", "[x]": sec is 0 and end is 2, so one line is searched from index 1,
            // and "StatsUrl" matches the text before its '='.
            int at = lines.FindIndex(sec + 1, (end < 0 ? lines.Count : end) - sec - 1, l => l.Split('=')[0].Trim() == key);
            if (at >= 0) lines[at] = key + " = " + value;
            else lines.Insert(sec + 1, key + " = " + value);
            File.WriteAllLines(path, lines);
        }

        // Sets a setting of a running plug-in, as a configuration manager does: config [section/]key = value.
        string SetLive(string spec, string value)
        {
            // The last slash splits the spec. "a/b/key" gives the section "a/b" and the key "key".
            // With no slash, slash is -1 and the whole spec is the key, matched in any section.
            int slash = spec.LastIndexOf('/');
            string section = slash >= 0 ? spec.Substring(0, slash) : null, key = spec.Substring(slash + 1);
            // The first matching setting found across the loaded plug-ins wins.
            foreach (var info in Chainloader.PluginInfos.Values)
                foreach (var def in info.Instance.Config.Keys)
                    if (def.Key == key && (section == null || def.Section == section))
                    {
                        var e = info.Instance.Config[def];
                        // The text is parsed by the entry's own type. Text that cannot be parsed
                        // surfaces through Run like any other failure.
                        e.SetSerializedValue(value);
                        // One frame lets the running plug-in act on the new value before the
                        // stored value is read back.
                        Step();
                        return def + " = " + e.GetSerializedValue();
                    }
            // An ArgumentException, which Run prints as "bad arguments: no setting ...".
            throw new ArgumentException("no setting " + spec);
        }

        /// <summary>
        /// Copies the files matching pattern, keeping their paths relative to the source folder and
        /// overwriting any that exist.
        /// </summary>
        static void CopyDir(string from, string to, string pattern)
        {
            if (!Directory.Exists(from)) return;
            foreach (string f in Directory.GetFiles(from, pattern, SearchOption.AllDirectories))
            {
                string dest = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true);
            }
        }

        /// <summary>Runs one command line and returns what it printed, then what the game said meanwhile.</summary>
        public string Run(string line)
        {
            // Empty lines and lines starting with '#' return "" at once, with no frame stepped and
            // no news read, so script files can hold comments.
            _out.Clear();
            var a = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            try
            {
                // An unknown name, or a command whose text is null or empty, only affects what is
                // printed. FormatException (bad numbers), ArgumentException (an unknown key name,
                // "no world yet") and IndexOutOfRangeException are reported, while any other
                // exception leaves Run.
                if (!_commands.TryGetValue(a[0], out var cmd)) Print("unknown command: " + a[0] + " (try help)");
                else Print(cmd(a));
            }
            catch (IndexOutOfRangeException) { Print("missing arguments: " + line); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { Print("bad arguments: " + e.Message); }
            // Game messages come after the command's own output, and they are read even when the
            // command failed.
            if (!Quit) News();
            return _out.ToString().TrimEnd('\n');
        }

        void Print(string s)
        {
            // Commands that return "" add nothing, not even a blank line.
            if (!string.IsNullOrEmpty(s)) _out.Append(s).Append('\n');
        }

        /// <summary>
        /// Each frame advances the game by exactly Frame seconds, whatever the real time taken.
        /// </summary>
        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) StandIn.Step(Frame);
        }

        public void Wait(float seconds)
        {
            // The time is rounded to whole frames, at least one. For example, 0.5 s gives 15
            // frames, and 0.01 s rounds to 0 and becomes 1.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Frame));
            // Offline, the frames run as fast as possible. Live, each frame also sleeps 33 ms, so
            // a connected game sees real time pass.
            if (!Live) Step(frames);
            else for (int i = 0; i < frames; i++) { Step(); System.Threading.Thread.Sleep((int)(Frame * 1000)); }
        }

        // ---- two games on 127.0.0.1 (--host PORT, --join HOST:PORT; --no-galdr leaves the plug-in out) ----

        public static bool WithoutPlugin;
        // Hosting or joined, the game runs on in real time, also between commands.
        public static bool Live => ZNet.m_port > 0;

        // A frame between commands; returns what the game said in it.
        public string Idle()
        {
            // Used in live mode between typed commands: one frame, its news, and a frame's worth
            // of sleep.
            _out.Clear();
            Step();
            News();
            System.Threading.Thread.Sleep((int)(Frame * 1000));
            return _out.ToString().TrimEnd('\n');
        }

        // The effects in sight: things that give light, particles or lines, by name, within reach.
        string Effects(float reach)
        {
            // A set of root objects, so a fire with a light and a particle system under one root
            // counts once.
            var roots = new HashSet<GameObject>();
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Light>().Cast<Component>().Concat(UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                .Concat(UnityEngine.Object.FindObjectsOfType<LineRenderer>()))
            {
                var t = c.transform;   // the effect's own top, below the creature it may be stuck to
                while (t.parent != null && t.parent.GetComponent<ZNetView>() == null) t = t.parent;
                // Distance is measured from the climbed-to root, the object that holds a ZNetView
                // or the top of the hierarchy, not from the component itself.
                if (Vector3.Distance(t.position, Me.transform.position) <= reach) roots.Add(t.gameObject);
            }
            // Roots are grouped by prefab name and sorted, so two torches show once as "torch x2".
            var names = roots.GroupBy(g => Utils.GetPrefabName(g)).OrderBy(g => g.Key).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : ""));
            return roots.Count == 0 ? "no effects within " + reach.ToString("0", Inv) + " m" : "effects: " + string.Join(", ", names);
        }

        // The peers, and the other players as this game sees them (with the values of the named ZDO keys).
        string Peers(IEnumerable<string> keys)
        {
            // Needs a running ZNet. Before a world, the ArgumentException becomes "bad arguments:
            // no world yet (world)".
            var net = ZNet.instance ?? throw new ArgumentException("no world yet (world)");
            var sb = new StringBuilder((net.IsServer() ? "server" : "client") + ", " + net.GetPeers().Count + " peer(s)");
            foreach (var peer in net.GetPeers())
                sb.Append("\npeer ").Append(peer.m_playerName).Append(peer.m_server ? " (server)" : "").Append(" uid ").Append(peer.m_uid)
                    .Append(" character ").Append(peer.m_characterID).Append(string.Format(Inv, " at {0:0.#} {1:0.#} {2:0.#}", peer.m_refPos.x, peer.m_refPos.y, peer.m_refPos.z));
            // The local player is skipped. Each other player's ZDO string is shown for each key
            // named after "peers", in the order given.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == Player.m_localPlayer) continue;
                var pos = p.transform.position;
                sb.Append(string.Format(Inv, "\nplayer {0} id {1} hp {2:0}/{3:0} at {4:0.#} {5:0.#} {6:0.#}", p.GetPlayerName(), p.GetPlayerID(), p.GetHealth(), p.GetMaxHealth(), pos.x, pos.y, pos.z));
                foreach (var k in keys) sb.Append(", ").Append(k).Append(" = \"").Append(p.GetNview().GetZDO().GetString(k)).Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" is read as half everywhere.
        /// </summary>
        static float F(string s) => float.Parse(s, Inv);
        /// <summary>
        /// Joins the words from index from onward. If from is past the end, the result is "".
        /// </summary>
        static string Rest(string[] a, int from) => string.Join(" ", a.Skip(from));

        // ---- input ----

        string Press(KeyCode k, string how)
        {
            // "down" presses and holds, and "up" only releases. "tap" and "click" press for one
            // frame and release on the next. Any other word acts like "down".
            how = how.ToLowerInvariant();
            if (how != "up") { StandIn.SetKey(k, true); Step(); }
            if (how == "tap" || how == "click" || how == "up") { StandIn.SetKey(k, false); Step(); }
            return "";
        }

        /// <summary>
        /// Mouse0 plus the index gives the button. "right" gives 1 (Mouse1), and a number such as
        /// "3" gives Mouse3. Other text throws FormatException.
        /// </summary>
        static int MouseButton(string b) => b.ToLowerInvariant() switch
        {
            "left" => 0, "right" => 1, "middle" => 2, _ => int.Parse(b, Inv)
        };

        // A pad button by the game's name (JoyButtonA, JoyLBumper ...) or short (A, LBumper, DPadUp ...), or its number.
        static KeyCode PadKey(string b)
        {
            // The button name is tried as given, then with "JoyButton", then with "Joy" in front.
            // So "A" can find JoyButtonA and "LBumper" JoyLBumper.
            var def = ZInput.instance.GetButtonDef(b) ?? ZInput.instance.GetButtonDef("JoyButton" + b) ?? ZInput.instance.GetButtonDef("Joy" + b);
            if (def != null) return def.m_key;
            // A name that is not found must be a number. "2" gives JoystickButton2, and any other
            // word becomes "bad arguments".
            return KeyCode.JoystickButton0 + int.Parse(b, Inv);
        }

        string Stick(string which, float x, float y)
        {
            // Any word starting with 'l' means the left stick, and everything else the right.
            // Unlike Aim, the values are not reset to zero here.
            string n = which.ToLowerInvariant().StartsWith("l") ? "JoyLStick" : "JoyRStick";
            StandIn.SetAxis(n + "X", x);
            StandIn.SetAxis(n + "Y", y);
            Step();
            return "";
        }

        // click <label> [near <text>]: the button so labelled, or the one of them beside a text.
        string Click(string label)
        {
            // The " near " split applies only past index 0. "Start near World 1" clicks "Start"
            // beside the text "World 1", where n + 6 skips " near ".
            int n = label.IndexOf(" near ", StringComparison.Ordinal);
            if (n > 0 ? !StandIn.Click(label.Substring(0, n), label.Substring(n + 6)) : !StandIn.Click(label))
            {
                // The tooltip search runs only when StandIn.Click found no labelled button.
                var icon = ByTip(label);
                if (icon == null) return "no button \"" + label + "\"";
                icon.onClick.Invoke();
            }
            Step();
            return "clicked " + label;
        }

        // A button without a label of its own (an icon slot) is found by its hover tooltip, as a player hovering it would.
        static UnityEngine.UI.Button ByTip(string label)
        {
            // An exact, case-insensitive match of the localized topic returns at once. Otherwise
            // the first topic that contains the label is kept, so "axe" can match "Bronze axe"
            // when no exact topic exists.
            UnityEngine.UI.Button hit = null;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<UITooltip>())
            {
                var b = t.GetComponent<UnityEngine.UI.Button>();
                // Hidden, non-interactable or topic-less buttons never count, as a player could
                // not hover them.
                if (b == null || !b.gameObject.activeInHierarchy || !b.IsInteractable() || string.IsNullOrEmpty(t.m_topic)) continue;
                string topic = Localization.instance.Localize(t.m_topic);
                if (topic.Equals(label, StringComparison.OrdinalIgnoreCase)) return b;
                if (hit == null && topic.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0) hit = b;
            }
            return hit;
        }

        // ---- voice: speech made with festival, resampled to 16 kHz mono by sox, fed to the winmm stand-in ----

        [DllImport("winmm")] static extern void mic_feed(byte[] pcm, int bytes);
        [DllImport("winmm")] static extern int mic_pending();
        [DllImport("winmm")] static extern void mic_devices(string names);

        // mics <name>;<name>...: the microphones the system has (the winmm stand-in's device list).
        string Mics(string names)
        {
            // The list is passed on as typed, for example "Mic A;Mic B", separators included.
            mic_devices(names);
            return "microphones: " + names;
        }

        string Say(string text)
        {
            byte[] pcm;
            // A missing text2wave or sox, or one that fails, becomes "no speech: ...", and nothing
            // is fed.
            try { pcm = Speech(text); }
            catch (Exception e) { return "no speech: " + e.Message; }
            try { mic_feed(pcm, pcm.Length); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return "no microphone: " + e.Message; }
            // Real time while it plays, and a second of silence after it so the utterance ends.
            var until = DateTime.UtcNow.AddSeconds(pcm.Length / 32000.0 + 1.0);
            // The loop also continues while mic_pending reports audio not yet taken. Frames keep
            // stepping in real time so the game keeps running meanwhile.
            while (DateTime.UtcNow < until || mic_pending() > 0)
            {
                Step();
                System.Threading.Thread.Sleep((int)(Frame * 1000));
            }
            return "said \"" + text + "\"";
        }

        public static byte[] Speech(string text)
        {
            // The temp name is per process, so games in separate processes do not share files. The
            // same names are reused on each call.
            string tmp = Path.Combine(Path.GetTempPath(), "galdr-say-" + Environment.ProcessId);
            File.WriteAllText(tmp + ".txt", text);
            Exec("text2wave", "-eval \"(voice_cmu_us_slt_arctic_hts)\" -o \"" + tmp + ".wav\" \"" + tmp + ".txt\"");
            // The result is raw 16 kHz mono signed 16-bit samples with no header, as mic_feed
            // takes them.
            Exec("sox", "\"" + tmp + ".wav\" -r 16000 -c 1 -b 16 -e signed-integer -t raw \"" + tmp + ".raw\"");
            var pcm = File.ReadAllBytes(tmp + ".raw");
            // The three temp files are removed once the samples are in memory.
            foreach (var ext in new[] { ".txt", ".wav", ".raw" }) File.Delete(tmp + ext);
            return pcm;
        }

        static void Exec(string file, string args)
        {
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args)
            {
                RedirectStandardError = true, UseShellExecute = false
            });
            // Reading standard error to the end before WaitForExit keeps the tool from blocking on
            // a full pipe. A non-zero exit throws with that text.
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(file + ": " + err.Trim());
        }

        // ---- the game ----

        string StartWorld()
        {
            // No new world is started while a local player exists.
            if (Player.m_localPlayer != null) return "already in a world";
            // The second argument is true only when ZNet.m_serverHost is null.
            GameHost.StartWorld(PlayerName, ZNet.m_serverHost == null);
            // One second (30 frames) passes before the status is read.
            Wait(1f);
            return "world started: " + Status();
        }

        /// <summary>
        /// Every command that needs the player goes through Me. Without a world it throws an
        /// ArgumentException, which Run prints as "bad arguments: no world yet (world)".
        /// </summary>
        static Player Me => Player.m_localPlayer ?? throw new ArgumentException("no world yet (world)");

        public string Status()
        {
            var p = Player.m_localPlayer;
            // Without a player, the output tells the main menu apart from any other state.
            if (p == null) return Menu.IsVisible() ? "main menu" : "no world";
            var pos = p.transform.position;
            // Health, stamina and eitr have no decimals, and the position has one.
            return string.Format(Inv, "{0} hp {1:0}/{2:0} stamina {3:0}/{4:0} eitr {5:0}/{6:0} at {7:0.#} {8:0.#} {9:0.#}{10}",
                p.GetPlayerName(), p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(), p.GetEitr(), p.GetMaxEitr(),
                pos.x, pos.y, pos.z, p.IsDead() ? " (dead)" : "");
        }

        string ConsoleLine(string line)
        {
            // Without a console instance the command fails with "bad arguments: no console".
            var c = global::Console.instance ?? throw new ArgumentException("no console");
            c.TryRunCommand(line);
            // One frame lets the command take effect before the chat buffer is read.
            Step();
            // The lines after the command's own echo (this very string; a reply may be the same string as the one before).
            return string.Join("\n", c.m_chatBuffer.Skip(c.m_chatBuffer.FindLastIndex(x => ReferenceEquals(x, line)) + 1));
        }

        /// <summary>
        /// An empty name matches any object. Otherwise the prefab name or, for a Character, its
        /// localized name must match, ignoring case.
        /// </summary>
        static bool Named(GameObject go, string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (Utils.GetPrefabName(go).Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            var c = go.GetComponent<Character>();
            return c != null && Localization.instance.Localize(c.m_name).Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first stack whose drop prefab name, raw shared name or localized name
        /// matches. Null means none.
        /// </summary>
        static ItemDrop.ItemData FindItem(string name)
        {
            foreach (var i in Me.GetInventory().GetAllItems())
                if ((i.m_dropPrefab != null && i.m_dropPrefab.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    || i.m_shared.m_name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || Localization.instance.Localize(i.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return null;
        }

        string Give(string prefab, int n)
        {
            // The prefab must exist in ObjectDB by its prefab name.
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return "no item " + prefab;
            var item = Me.GetInventory().AddItem(go, n);
            // AddItem returns null when nothing fits. The reply gives the requested count n, which
            // defaults to 1.
            return item == null ? "no room for " + prefab : "got " + n + " " + prefab;
        }

        string Inventory()
        {
            // One line per stack. An empty inventory gives "", so nothing is printed.
            return string.Join("\n", Me.GetInventory().GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)
                + " (" + Localization.instance.Localize(i.m_shared.m_name) + ") x" + i.m_stack + (i.m_equipped ? " equipped" : "")));
        }

        string UseItem(string name, bool equip)
        {
            // With equip, " on " is not looked for, so the whole text is the item name.
            int on = equip ? -1 : name.IndexOf(" on ", StringComparison.Ordinal);
            // For "use TrophyDeer on Altar", the item is "TrophyDeer" and the target is "Altar".
            var item = FindItem(on > 0 ? name.Substring(0, on) : name);
            if (item == null) return "no " + name + " in the inventory";
            if (on > 0)
            {
                // An item used on what the crosshair rests on, as from the hotbar (a trophy on an altar).
                if (LookAt(name.Substring(on + 4), out GameObject hover) == null) return "nothing to use: " + name.Substring(on + 4);
                Me.UseItem(null, item, false);
                Step();
                // The reply names the root prefab of what the crosshair rests on, which need not
                // be the target LookAt chose.
                return "used " + name.Substring(0, on) + " on " + (hover != null ? Utils.GetPrefabName(hover.transform.root.gameObject) : "nothing (not in view)");
            }
            // The reply checks IsItemEquiped afterwards, so an equip the game refuses shows as
            // "not equipped".
            if (equip) Me.EquipItem(item);
            else Me.UseItem(null, item, true);
            Step();
            return (equip ? (Me.IsItemEquiped(item) ? "equipped " : "not equipped ") : "used ") + name;
        }

        // Crafts an item as the crafting tab does: its enabled recipe, the station near enough and of its level, the materials taken.
        string Craft(string prefab)
        {
            // The checks run in the crafting tab's order: recipe, offered, station near, station
            // level, materials. Each failure returns before anything is taken.
            var p = Me;
            var inv = p.GetInventory();
            // The first recipe whose item prefab name matches, ignoring case, is used.
            var r = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));
            if (r == null) return "no recipe for " + prefab;
            if (!r.m_enabled) return "the recipe for " + prefab + " is not offered";
            var st = r.m_craftingStation;
            // A recipe without a station skips both station checks.
            var near = st != null ? CraftingStation.HaveBuildStationInRange(st.m_name, p.transform.position) : null;
            if (st != null && near == null) return "needs a " + Localization.instance.Localize(st.m_name) + " nearby";
            if (near != null && near.GetLevel() < r.m_minStationLevel) return "needs " + Localization.instance.Localize(st.m_name) + " level " + r.m_minStationLevel;
            // Each missing material is listed with the full recipe amount. With 1 of 2 Wood, the
            // reply is "missing 2 Wood", not 1. Items are counted by shared name.
            var missing = r.m_resources.Where(q => q.m_resItem != null && inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) < q.m_amount)
                .Select(q => q.m_amount + " " + q.m_resItem.name).ToList();
            if (missing.Count > 0) return "missing " + string.Join(", ", missing);
            // Materials are removed before the result is added.
            foreach (var q in r.m_resources) if (q.m_resItem != null) inv.RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, q.m_amount);
            var made = inv.AddItem(r.m_item.gameObject, r.m_amount);
            if (made == null) return "no room for " + prefab;
            // The crafter's id and name are stamped on the new item, as the game does for crafted
            // items.
            made.m_crafterID = p.GetPlayerID();
            made.m_crafterName = p.GetPlayerName();
            Step();
            return "crafted " + r.m_amount + " " + r.m_item.name + " (" + Localization.instance.Localize(made.m_shared.m_name) + ")";
        }

        // What the item's tooltip says: name and description.
        string Tooltip(string name)
        {
            // The player's own item is preferred, for its stack data. Otherwise the ObjectDB
            // prefab's item data is used, so tooltips work for items not held.
            var item = FindItem(name) ?? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
            if (item == null) return "no item " + name;
            // Name and description are localized together, with a newline between them.
            return Localization.instance.Localize(item.m_shared.m_name + "\n" + item.m_shared.m_description);
        }

        string Drop(string name)
        {
            var item = FindItem(name);
            if (item == null) return "no " + name + " in the inventory";
            // The whole stack is dropped.
            Me.DropItem(Me.GetInventory(), item, item.m_stack);
            Step();
            return "dropped " + name;
        }

        // The nearest object of that name (and component) within reach, or anywhere when reach is 0.
        static T Nearest<T>(string name, float reach) where T : Component
        {
            T best = null;
            // Reach 0 means no limit. Otherwise only objects strictly closer than reach count.
            float d = reach > 0 ? reach : float.MaxValue;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<T>())
            {
                // The player's own object is skipped, so "attack" never picks the player.
                if (c == null || c.gameObject == Me.gameObject || !Named(c.gameObject, name)) continue;
                float cd = Vector3.Distance(c.transform.position, Me.transform.position);
                // The comparison is strict, so of two equally near objects the first found is
                // kept.
                if (cd < d) { d = cd; best = c; }
            }
            return best;
        }

        // Steps up to a thing that is out of reach (the walk itself is skipped).
        void Approach(Vector3 to, float reach)
        {
            var from = Me.transform.position;
            // The player is placed on the line toward the target, short of it by min(1.5, 0.8 ×
            // reach) metres. Reach 1.8 stops 1.44 m away and reach 3 stops 1.5 m away. Nothing
            // moves when the target is already within reach.
            if (Vector3.Distance(from, to) > reach) Move(to + (from - to).normalized * Mathf.Min(1.5f, reach * 0.8f));
        }

        // Turns the player's view onto a point with the mouse, as a player would.
        // The mouse moves again while the view is not there yet (a frame whose input the game ignored, just after a window closed).
        void Aim(Vector3 at)
        {
            var p = Me;
            // At most 8 rounds of two frames each, so up to 16 frames.
            for (int i = 0; i < 8; i++)
            {
                var eye = p.GetHeadPoint();
                var want = (at - eye).normalized;
                var now = p.GetLookDir();
                // DeltaAngle keeps the yaw turn within ±180°. Turning from 170° to −170° gives
                // 20°, not −340°.
                float yaw = Mathf.DeltaAngle(Mathf.Atan2(now.x, now.z) * Mathf.Rad2Deg, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
                float pitch = Mathf.Asin(Mathf.Clamp(want.y, -1f, 1f)) * Mathf.Rad2Deg - Mathf.Asin(Mathf.Clamp(now.y, -1f, 1f)) * Mathf.Rad2Deg;
                // Aiming stops once both errors are under 0.2°, but never in the first round, so
                // one mouse move is always sent.
                if (i > 0 && Mathf.Abs(yaw) < 0.2f && Mathf.Abs(pitch) < 0.2f) break;
                var pc = p.GetComponent<PlayerController>();
                // The turn is divided by the mouse sensitivity. A 30° yaw with a sensitivity of 2
                // sends 15.
                float sens = pc != null ? pc.m_mouseSens : 1f;
                StandIn.SetAxis("Mouse X", yaw / sens);
                StandIn.SetAxis("Mouse Y", pitch / sens);
                Step();
                // The axes go back to zero on their own frame, so the move is read once and not
                // repeated on later frames.
                StandIn.SetAxis("Mouse X", 0f);
                StandIn.SetAxis("Mouse Y", 0f);
                Step();
            }
        }

        string Attack(string name)
        {
            // Without a name nothing is searched, and the click lands wherever the player looks.
            var target = name != null ? Nearest<Character>(name, 0f) : null;
            if (name != null && target == null) return "no " + name + " here";
            if (target != null)
            {
                // The player comes to within 1.8 m and aims at the target's centre before the
                // click.
                Approach(target.transform.position, 1.8f);
                Aim(target.GetCenterPoint());
            }
            Press(KeyCode.Mouse0, "click");
            // One second (30 frames) lets the swing land before the target's health is read.
            Wait(1f);
            return target != null ? Localization.instance.Localize(target.m_name) + ": " + (target.IsDead() ? "dead" : "hp " + target.GetHealth().ToString("0", Inv)) : "attacked";
        }

        // Looks at the nearest thing of that name that can be used (or picked up) and presses E (Shift+E for alt).
        string Interact(bool alt, string name)
        {
            var target = LookAt(name, out GameObject hover);
            // With an empty name, Named matches anything, so the nearest usable object is used.
            if (target == null) return "nothing to use" + (name.Length > 0 ? ": " + name : "");
            // Shift is held across the whole E tap and released on a frame of its own afterwards.
            if (alt) StandIn.SetKey(KeyCode.LeftShift, true);
            Press(KeyCode.E, "tap");
            if (alt) { StandIn.SetKey(KeyCode.LeftShift, false); Step(); }
            return "used " + (hover != null ? Utils.GetPrefabName(hover.transform.root.gameObject) : "nothing (not in view)");
        }

        // Steps up to the nearest usable thing of that name and looks at it; hover is what the crosshair rests on then.
        Component LookAt(string name, out GameObject hover)
        {
            hover = null;
            Component target = null;
            float best = float.MaxValue;
            // Only components that are Interactable or ItemDrop count. A component's type name
            // also matches, which is how "read" finds "RuneStone".
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                bool usable = mb is Interactable || mb is ItemDrop;
                bool match = Named(mb.gameObject, name) || mb.GetType().Name.Equals(name, StringComparison.OrdinalIgnoreCase);
                if (!usable || !match || mb.gameObject == Me.gameObject) continue;
                float d = Vector3.Distance(mb.transform.position, Me.transform.position);
                if (d < best) { best = d; target = mb; }
            }
            if (target == null) return null;
            // The player is brought within the game's own interact distance.
            Approach(target.transform.position, Me.m_maxInteractDistance);
            var col = target.GetComponentInChildren<Collider>();
            // The aim point is the collider's centre when there is one, else half a metre above
            // the object's origin.
            Aim(col != null ? col.bounds.center : target.transform.position + Vector3.up * 0.5f);
            // The hover object is read after aiming. It may be null or a different object than
            // target.
            hover = Me.GetHoverObject();
            return target;
        }

        string Build(string piece)
        {
            // The name must be a ZNetScene prefab with a Piece component.
            var prefab = ZNetScene.instance.GetPrefab(piece);
            var pc = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (pc == null) return "no piece " + piece;
            var p = Me;
            // Pieces are picked from the piece table of a tool in hand (the Hammer's), as in the game.
            var tool = p.GetInventory().GetAllItems().Find(i => i.m_shared.m_buildPieces != null && i.m_shared.m_buildPieces.m_pieces.Contains(prefab));
            if (tool == null) return "no tool in the inventory builds " + piece;
            p.EquipItem(tool);
            // The piece is placed 2 m ahead of the player, facing the player's direction.
            var at = p.transform.position + p.transform.forward * 2f;
            bool ok = p.PlacePiece(pc, at, p.transform.rotation);
            Step();
            return ok ? "built " + piece : "could not build " + piece;
        }

        string Kill(string name)
        {
            var c = Nearest<Character>(name, 0f);
            if (c == null) return "no " + name + " here";
            // The nearest match anywhere is killed, and half a second (15 frames) passes before
            // the reply.
            GameHost.Kill(c);
            Wait(0.5f);
            return "killed " + Utils.GetPrefabName(c.gameObject);
        }

        string Move(Vector3 to)
        {
            // The transform is set directly, with no walking and no path check.
            Me.transform.position = to;
            Step();
            return "";
        }

        // Another mod's boss, registered in ZNetScene as such mods do (before the world starts): a Troll's body, its own
        // name, defeat key, boss order and trophy (a copy of the Troll's).
        string ModBoss(string name, string key, int order, string trophy)
        {
            // The Troll prefab is copied under the same parent, so the copy sits beside the
            // registered prefabs.
            var src = ZNetScene.instance.GetPrefab("Troll");
            var go = UnityEngine.Object.Instantiate(src, src.transform.parent);
            go.name = name;
            var c = go.GetComponent<Character>();
            c.m_boss = true;
            c.m_defeatSetGlobalKey = key;
            c.m_bossOrder = order;
            // "Big_Troll" gives the token "$enemy_big_troll", which is added without its '$' and
            // shown as "Big Troll".
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            Localization.instance.AddWord(c.m_name.Substring(1), name.Replace('_', ' '));
            var drop = go.GetComponent<CharacterDrop>();
            // The Troll's own drops are cleared, so the boss drops only the given trophy, or
            // nothing.
            drop.m_drops.Clear();
            if (trophy != null)
            {
                var t = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("TrophyTroll"), src.transform.parent);
                t.name = trophy;
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = t });
            }
            ZNetScene.instance.m_prefabs.Add(go);
            // The prefab is registered both in the list and under the stable hash of its name.
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return "boss " + name + " added (" + key + ", order " + order + (trophy != null ? ", " + trophy : "") + ")";
        }

        // Turns the view onto the middle of the nearest creature of that name, with the mouse.
        string AimAt(string name)
        {
            // The nearest match is taken at any distance, and the player is not moved toward it.
            var c = Nearest<Character>(name, 0f);
            if (c == null) return "no " + name + " here";
            Aim(c.GetCenterPoint());
            return string.Format(Inv, "aiming at {0} ({1:0.#} m)", Utils.GetPrefabName(c.gameObject), Vector3.Distance(c.transform.position, Me.transform.position));
        }

        // The characters within reach as the game holds them: name, level, health, speed (0 when held fast), effects, tamed, following.
        string Creatures(float reach)
        {
            var sb = new StringBuilder();
            // The player is skipped. Each character within reach gets one line, with its status
            // effects in brackets when it has any.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == Me) continue;
                float d = Vector3.Distance(c.transform.position, Me.transform.position);
                if (d > reach) continue;
                var ai = c.GetComponent<MonsterAI>();
                var se = c.GetSEMan().GetStatusEffects().Select(x => x.name).ToList();
                sb.Append(string.Format(Inv, "{0} ({1}) level {2} hp {3:0.#}/{4:0} speed {5:0.##} at {6:0.#} m{7}{8}{9}{10}\n",
                    Localization.instance.Localize(c.GetHoverName()), Utils.GetPrefabName(c.gameObject), c.GetLevel(), c.GetHealth(), c.GetMaxHealth(),
                    c.m_speed, d, c.IsDead() ? " dead" : "", c.IsTamed() ? " tamed" : "",
                    ai != null && ai.GetFollowTarget() != null ? " following " + Utils.GetPrefabName(ai.GetFollowTarget()) : "",
                    se.Count > 0 ? " [" + string.Join(", ", se) + "]" : ""));
            }
            // With no one within reach, the reply names the distance searched, 30 m unless one is
            // given.
            return sb.Length > 0 ? sb.ToString().TrimEnd('\n') : "no one within " + reach.ToString("0", Inv) + " m";
        }

        string Spawn(string prefab)
        {
            var p = Me;
            // Spawns 4 m in front of the player. A null result means the prefab name was not
            // found.
            var go = GameHost.SpawnObject(prefab, p.transform.position + p.transform.forward * 4f);
            Step();
            return go != null ? "spawned " + prefab : "no prefab " + prefab;
        }

        // As the game ends: Application.Quit (the game and the plug-in save on OnApplicationQuit), then every object goes
        // (the plug-in's OnDestroy). Tells whether the voice threads ended and the plug-in's patches are gone.
        string Stop()
        {
            // The plug-in ids are taken before quitting, to check afterwards which patches they
            // still own.
            var ids = Chainloader.PluginInfos.Keys.ToList();
            Application.Quit();
            StandIn.Reset();
            Receiver.Stop();
            // Set before the checks, so Run skips News once the game objects are gone.
            Quit = true;
            // Counts this process's threads by their system names under /proc/self/task. A thread
            // that ends during the scan reads as "" through Comm.
            int voice = Directory.GetDirectories("/proc/self/task").Count(t => Comm(t) == "Galdr.Voice");
            // Counts the methods that still carry a Harmony patch owned by any of the plug-in ids
            // captured above.
            int patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Any(ids.Contains));
            return (voice == 0 ? "voice thread ended" : voice + " voice threads still running")
                + ", " + (patched == 0 ? "plug-in patches removed" : patched + " methods still patched") + "\nbye";
        }

        // A thread's name as the system has it (threads that ended meanwhile have none).
        static string Comm(string task)
        {
            // A thread gone between the listing and the read throws IOException and gives "".
            try { return File.ReadAllText(Path.Combine(task, "comm")).Trim(); }
            catch (IOException) { return ""; }
        }

        // ---- what a player sees ----

        string Screen()
        {
            var sb = new StringBuilder();
            // Shows what a player sees: status, screen texts with " | " for newlines, and buttons
            // in brackets.
            sb.Append("status: ").Append(Status()).Append('\n');
            foreach (var t in StandIn.Texts()) sb.Append("text: ").Append(t.Replace("\n", " | ")).Append('\n');
            foreach (var b in StandIn.Buttons()) sb.Append("button: [").Append(b).Append("]\n");
            // What no renderer shows here: lights that shine, lines and rings drawn, sounds playing.
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>()) if (l.enabled && l.intensity > 0f) sb.Append("light: ").Append(l.name).Append(' ').Append(l.intensity.ToString("0.0", Inv)).Append('\n');
            // A line renderer that loops is shown as a ring, any other as a line.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<LineRenderer>()) if (r.enabled) sb.Append(r.loop ? "ring: " : "line: ").Append(r.name).Append('\n');
            foreach (var s in UnityEngine.Object.FindObjectsOfType<ZSFX>()) sb.Append("sound: ").Append(Utils.GetPrefabName(s.gameObject)).Append('\n');
            // Active particle systems are grouped by prefab name, so three sparks show as "sparks
            // x3".
            var fx = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(x => x.gameObject.activeInHierarchy)
                .GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "")).ToList();
            if (fx.Count > 0) sb.Append("effects: ").Append(string.Join(", ", fx)).Append('\n');
            if (MessageHud.instance != null)
                foreach (var m in MessageHud.instance.m_log.Skip(Math.Max(0, MessageHud.instance.m_log.Count - 5))) sb.Append("message: ").Append(m).Append('\n');
            return sb.ToString();
        }

        // What the game told the player since the last command.
        void News()
        {
            // Each log is read only when its instance exists, and each has its own key in _seen.
            if (MessageHud.instance != null) New("message", MessageHud.instance.m_log);
            if (Chat.instance != null) New("chat", Chat.instance.m_chatBuffer);
            if (TextViewer.instance != null) New("text", TextViewer.instance.m_log);
            if (DamageText.instance != null) New("damage", DamageText.instance.m_log, t => t.m_text);
            // Tutorial entries are shown as their localized topic and text.
            if (Tutorial.instance != null) New("hugin", Tutorial.instance.m_shown, t => Localization.instance.Localize(t.m_topic + ": " + t.m_text));
        }

        void New<T>(string kind, List<T> log, Func<T, string> text = null)
        {
            // On the first call for a kind, last is null and the whole log counts as new.
            _seen.TryGetValue(kind, out object last);
            foreach (var s in Since(log, last)) Print(kind + ": " + (text != null ? text(s) : s.ToString()).Replace("\n", " | "));
            // The newest entry is remembered. An empty log stores null, so entries added later are
            // all reported.
            _seen[kind] = log.LastOrDefault();
        }

        // The entries after the one seen last (logs drop their oldest entries, so counting won't do).
        static IEnumerable<T> Since<T>(List<T> log, object last)
        {
            // The remembered entry is found by reference, or by Equals for value types, so an
            // equal but newer string is not mistaken for it. With [a, b, c] and b last seen, i is
            // 1 and only c is returned. If the remembered entry has been dropped from the log, i
            // is -1 and the whole log is returned.
            int i = last == null ? -1 : log.FindLastIndex(x => typeof(T).IsValueType ? Equals(x, last) : ReferenceEquals(x, last));
            return log.Skip(i + 1);
        }
    }
}
