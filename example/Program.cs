// The example's entry: starts the host and plays it from standard input, one command a line.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        // Example [player name] [--dir game folder] [--menu] [--stats-port N (the statistics receiver's; 0 or none: a free one)]
        // [--set "Section/Key=Value" (a config value set before the start; --dir must come first)]
        // [--host PORT | --join 127.0.0.1:PORT (two games over TCP; the game then runs in real time)] [--no-galdr (the plug-in left out)]
        // [--game-lang LANGUAGE (the game's language, e.g. Russian; English by default)]
        public static int Main(string[] args)
        {
            string name = "Bjorn", dir = Path.Combine(Directory.GetCurrentDirectory(), "game");
            bool world = true;
            int statsPort = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--menu") world = false;
                else if (args[i] == "--host" && i + 1 < args.Length) ZNet.m_port = int.Parse(args[++i]);
                else if (args[i] == "--join" && i + 1 < args.Length)
                {
                    var at = args[++i].Split(':');
                    ZNet.m_serverHost = at[0];
                    ZNet.m_port = int.Parse(at[1]);
                }
                else if (args[i] == "--no-galdr") Host.WithoutPlugin = true;
                else if (args[i] == "--stats-port" && i + 1 < args.Length) statsPort = int.Parse(args[++i]);
                else if (args[i] == "--game-lang" && i + 1 < args.Length) Localization.instance.SetLanguage(args[++i]);
                else if (args[i] == "--set" && i + 1 < args.Length)
                {
                    // --set "Section/Key=Value": the plug-in's config file edited before the game starts.
                    string s = args[++i];
                    int slash = s.IndexOf('/'), eq = s.IndexOf('=');
                    Host.SetConfig(Path.GetFullPath(dir), s.Substring(0, slash), s.Substring(slash + 1, eq - slash - 1), s.Substring(eq + 1));
                }
                else name = args[i];
            }
            var host = Host.Start(dir, name, world, statsPort);
            System.Console.WriteLine("ready: " + host.Status());
            string line;
            Func<string> read = Host.Live ? LiveInput(host) : System.Console.ReadLine;
            while (!host.Quit && (line = read()) != null)
            {
                string text = host.Run(line);
                if (text.Length > 0) System.Console.WriteLine(text);
            }
            if (!host.Quit) host.Run("quit");
            return 0;
        }

        // Lines are read aside; while none waits, the game steps on and prints what it says.
        static Func<string> LiveInput(Host host)
        {
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                for (string l; (l = System.Console.ReadLine()) != null;) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            return () =>
            {
                string l;
                while (!lines.TryTake(out l))
                {
                    if (lines.IsCompleted) return null;
                    string news = host.Idle();
                    if (news.Length > 0) System.Console.WriteLine(news);
                }
                return l;
            };
        }
    }
}
