// Stand-in for the BepInEx loader: log sources, their events, the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) => (Data, Level, Source) = (data, level, source);

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        // Only the loader's own sources reach the console.
        internal bool ToConsole;

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
            // Console output comes straight from the flagged source here, whereas BepInEx passes
            // each source's log events to its registered log listeners, and those write the
            // console.
            if (ToConsole) Console.WriteLine($"[{level}:{SourceName}] {data}");
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
