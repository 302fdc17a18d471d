// Runs the example as a person would: a fresh game folder, commands on standard input, what it printed.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Galdr.Tests
{
    public static class Play
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(Play).Assembly.Location);

        public static string NewGame() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galdr-" + Guid.NewGuid().ToString("N"))).FullName;

        // The example run in this process, in a new game folder.
        public static Example.Host Boot() => Example.Host.Start(Path.Combine(NewGame(), "game"), "Bjorn");

        // Runs the example on the commands, in the given game folder (a new one by default).
        public static string Run(string commands, string game = null, string player = "Bjorn", string args = "")
        {
            game ??= NewGame();
            var p = Start(player + " --dir \"" + Path.Combine(game, "game") + "\" " + args);
            var output = new StringBuilder();
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.StandardInput.Write(commands.Replace("; ", "\n").Trim() + "\nquit\n");
            p.StandardInput.Close();
            if (!p.WaitForExit(180000)) { p.Kill(true); throw new TimeoutException(output.ToString()); }
            p.WaitForExit();
            lock (output) return output.ToString();
        }

        public static Process Start(string args)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Dir, "Example.dll") + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = Dir,
            };
            return Process.Start(psi);
        }
    }
}
