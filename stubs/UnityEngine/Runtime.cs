// Stand-in for Unity's Time, Application, Debug, Screen, Cursor and SystemInfo: not the real engine.
// Time moves by a fixed step a frame (Engine.RunFrame), except realtimeSinceStartup, which is the wall clock as in
// Unity (network and server timeouts rest on it); Application's paths are in the game folder; Debug raises
// Application.logMessageReceived and appends to the player log (Application.consoleLogPath), the last session's
// being kept as Player-prev.log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static partial class Time
    {
        private static double scaledTime;
        private static double unscaledTimeValue;

        public static float time => (float)scaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledTimeValue;
        public static double unscaledTimeAsDouble => unscaledTimeValue;
        public static float unscaledDeltaTime { get; private set; }

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => (float)(scaledTime - levelLoadTime);

        private static double levelLoadTime;

        internal static void LevelLoaded() => levelLoadTime = scaledTime;

        internal static void BeginFrame()
        {
            frameCount++;
            deltaTime = Engine.FrameStep * timeScale;
            unscaledDeltaTime = Engine.FrameStep;
        }

        internal static void EndFrame()
        {
            scaledTime += Engine.FrameStep * timeScale;
            unscaledTimeValue += Engine.FrameStep;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static string dataPath => Path.Combine(Engine.GameFolder, Engine.DataFolderName).Replace('\\', '/');

        public static string streamingAssetsPath => dataPath + "/StreamingAssets";

        public static string persistentDataPath => Path.Combine(Engine.GameFolder, "PersistentData").Replace('\\', '/');

        public static string consoleLogPath => persistentDataPath + "/Player.log";

        public static string version { get; internal set; } = "1.0.0";

        public static string productName { get; internal set; } = "Game";

        public static string companyName { get; internal set; } = "Company";

        public static string unityVersion => "2020.3.48f1";

        /// <summary>
        /// This is always WindowsPlayer here, whatever system the host runs on. Unity reports the
        /// platform it is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

        /// <summary>
        /// These are fixed or only stored here. Focus is never lost, and runInBackground changes
        /// nothing about how frames run.
        /// </summary>
        public static bool isFocused => true;

        public static bool runInBackground { get; set; }

        // The host's settings of the game: its version and names.
        public static void SetGame(string version, string productName, string companyName)
        {
            Application.version = version ?? Application.version;
            Application.productName = productName ?? Application.productName;
            Application.companyName = companyName ?? Application.companyName;
        }

        /// <summary>
        /// Nothing is opened: the URL is only written to the log. Unity hands it to the system to
        /// open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            Debug.Log("Application.Quit(" + exitCode + ")");
            Engine.Quit();
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void StartPlayerLog()
        {
            lock (logLock)
            {
                try
                {
                    if (File.Exists(consoleLogPath)) File.Move(consoleLogPath, Path.Combine(persistentDataPath, "Player-prev.log"), true);
                }
                catch (IOException)
                {
                }
            }
        }

        private static readonly object logLock = new object();
        private static readonly Queue<(string, string, LogType)> queuedLogs = new Queue<(string, string, LogType)>();

        // A message logged on another thread reaches logMessageReceivedThreaded at once and logMessageReceived on the
        // main thread at the start of the next frame, as in Unity.
        internal static void CallLogCallback(string condition, string stackTrace, LogType type)
        {
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(persistentDataPath);
                    File.AppendAllText(consoleLogPath, condition + Environment.NewLine + (string.IsNullOrEmpty(stackTrace) ? string.Empty : stackTrace + Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                if (!Engine.OnMainThread)
                {
                    queuedLogs.Enqueue((condition, stackTrace, type));
                }
            }
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Engine.OnMainThread)
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
        }

        internal static void DeliverQueuedLogs()
        {
            while (true)
            {
                (string condition, string stackTrace, LogType type) log;
                lock (logLock)
                {
                    if (queuedLogs.Count == 0)
                    {
                        return;
                    }
                    log = queuedLogs.Dequeue();
                }
                logMessageReceived?.Invoke(log.condition, log.stackTrace, log.type);
            }
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);

        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Application.CallLogCallback(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        private static void Write(LogType type, object message)
        {
            var trace = type == LogType.Log ? string.Empty : new StackTrace(2, false).ToString();
            Application.CallLogCallback(message?.ToString() ?? "Null", trace, type);
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static partial class Screen
    {
        /// <summary>
        /// Screen settings are only stored here. Setting them resizes no window, and width and
        /// height change only when the host sets them.
        /// </summary>
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static bool fullScreen { get; set; } = true;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static partial class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();

        /// <summary>
        /// The value comes from the PROCESSOR_IDENTIFIER environment variable, which Windows sets,
        /// so other systems give "Unknown processor". Unity queries the processor itself.
        /// </summary>
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown processor";

        /// <summary>
        /// This is given in megabytes. It is the memory the .NET garbage collector reports as
        /// available to the process, which a container limit can lower. That is not necessarily the
        /// machine's total, which Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "Null Device";

        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;

        public static int graphicsMemorySize => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
