// Stand-in for the mod loader's logging: named log sources that write each line to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + "\t:" + Source.SourceName.PadLeft(10) + "] " + Data;
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    /// <summary>A log source: each line goes to the console as "[Level  :Source] message" (errors and warnings to standard error).</summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Listeners.ForEach(l => l(e));
            var line = "[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            if ((level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) Console.Error.WriteLine(line);
            else Console.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        /// <summary>Every log source made through CreateLogSource.</summary>
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        /// <summary>Called with every line any source logs (a host or a test may add one to collect them).</summary>
        public static List<Action<LogEventArgs>> Listeners { get; } = new List<Action<LogEventArgs>>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }
    }
}
