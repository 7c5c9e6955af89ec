// Stand-in for BepInEx's logging (BepInEx.Logging): log sources, the listener list and a console
// listener. Every event goes to every listener; the console one prints "[Level:Source] text".
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Logger.Raise(new LogEventArgs(data, LogLevel.Info, this)); }
        public void LogWarning(object data) { Logger.Raise(new LogEventArgs(data, LogLevel.Warning, this)); }
        public void LogError(object data) { Logger.Raise(new LogEventArgs(data, LogLevel.Error, this)); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        // Listeners are called one at a time, whichever thread logs.
        internal static void Raise(LogEventArgs e)
        {
            lock (Listeners)
                foreach (ILogListener l in new List<ILogListener>(Listeners)) l.LogEvent(e.Source, e);
        }
    }

    internal class ConsoleListener : ILogListener
    {
        /// <summary>
        /// Prints every event, without a level filter or column padding. BepInEx's console listener
        /// pads level and source into fixed columns and drops levels its settings exclude.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { Console.WriteLine("[" + e.Level + ":" + e.Source.SourceName + "] " + e.Data); }
        public void Dispose() { }
    }
}
