// The example's entry: starts the host and plays it from standard input, one command a line.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        // Example [player name] [--dir game folder] [--world false]
        public static int Main(string[] args)
        {
            string name = "Bjorn", dir = Path.Combine(Directory.GetCurrentDirectory(), "game");
            bool world = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--menu") world = false;
                else name = args[i];
            }
            var host = Host.Start(dir, name, world);
            System.Console.WriteLine("ready: " + host.Status());
            string line;
            while (!host.Quit && (line = System.Console.ReadLine()) != null)
            {
                string text = host.Run(line);
                if (text.Length > 0) System.Console.WriteLine(text);
            }
            if (!host.Quit) host.Run("quit");
            return 0;
        }
    }
}
