// Stand-in for BepInEx.Logging: log sources, levels and listeners; the log goes to the console and to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no None or All members, which BepInEx's LogLevel has, so code here has to
    /// combine the flags itself.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogEventArgs e)
        {
            ILogListener[] all;
            lock (Listeners)
            {
                all = new ILogListener[Listeners.Count];
                Listeners.CopyTo(all, 0);
            }
            foreach (var l in all)
            {
                try { l.LogEvent(e.Source, e); }
                catch (Exception ex) { Console.Error.WriteLine("Log listener failed: " + ex.Message); }
            }
        }
    }

    /// <summary>Debug lines stay out of the console, as BepInEx's default console filter does.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e)
        {
            if ((e.Level & LogLevel.Debug) == 0) Console.WriteLine(e);
        }

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _w;

        public DiskLogListener(string path)
        {
            _w = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>
        /// Lines of every level are written, Debug included, whereas BepInEx's disk log leaves
        /// Debug lines out unless its config says otherwise.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (_w) _w.WriteLine(e);
        }

        public void Dispose()
        {
            lock (_w) _w.Dispose();
        }
    }
}
