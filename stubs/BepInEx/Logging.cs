// Stand-in for BepInEx's logging (BepInEx.Logging): not the real BepInEx, only the members this project calls.
// The host adds the two listeners below: one writes to the console, the other to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString()
        {
            return "[" + Level.ToString().PadRight(7) + ":" + Source?.SourceName + "] " + Data;
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += Dispatch;
            return source;
        }

        static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners)
                listeners = new List<ILogListener>(Listeners).ToArray();
            foreach (var listener in listeners)
            {
                // A failing listener never takes the logging caller down.
                try { listener.LogEvent(sender, e); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Writes each line to standard output.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every event is printed whatever its level; the BepInEx console listener skips levels
        /// outside its configured displayed levels, a setting this stub lacks.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    /// <summary>Writes each line to a file, started empty (BepInEx/LogOutput.log).</summary>
    public sealed class DiskLogListener : ILogListener
    {
        readonly StreamWriter _writer;

        /// <summary>
        /// This stub takes only a path, always truncates the file and writes every level; the
        /// BepInEx disk listener also takes displayed levels to filter by and a choice to append.
        /// </summary>
        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_writer)
                _writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_writer)
                _writer.Dispose();
        }
    }
}
