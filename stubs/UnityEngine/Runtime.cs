// Stand-in for Unity's Time, Application, Debug, Screen, Cursor and SystemInfo: not the real engine.
// Time moves by a fixed step a frame (Engine.RunFrame), except realtimeSinceStartup, which is the wall clock as in
// Unity (network and server timeouts rest on it); Application's paths are in the game folder; Debug raises
// Application.logMessageReceived and appends to the player log (Application.consoleLogPath).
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
        public static double timeAsDouble => scaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledTimeValue;
        public static double unscaledTimeAsDouble => unscaledTimeValue;
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => (float)(scaledTime - levelLoadTime);
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = Engine.FrameStep;
        public static float fixedUnscaledDeltaTime => Engine.FrameStep;
        public static float fixedTime => (float)scaledTime;
        public static float fixedUnscaledTime => (float)unscaledTimeValue;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static bool inFixedTimeStep => false;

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

    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Korean = 23,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static event Action<bool> focusChanged;

        public static string dataPath => Path.Combine(Engine.GameFolder, Engine.DataFolderName).Replace('\\', '/');

        public static string streamingAssetsPath => dataPath + "/StreamingAssets";

        public static string persistentDataPath => Path.Combine(Engine.GameFolder, "PersistentData").Replace('\\', '/');

        public static string temporaryCachePath => Path.Combine(Engine.GameFolder, "Temp").Replace('\\', '/');

        public static string consoleLogPath => persistentDataPath + "/Player.log";

        public static string version { get; internal set; } = "1.0.0";

        public static string productName { get; internal set; } = "Game";

        public static string companyName { get; internal set; } = "Company";

        public static string identifier => "com." + companyName + "." + productName;

        public static string unityVersion => "2020.3.48f1";

        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

        public static SystemLanguage systemLanguage { get; internal set; } = SystemLanguage.English;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isBatchMode => false;

        public static bool isMobilePlatform => false;

        public static bool isFocused { get; private set; } = true;

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        // The host's settings of the game: its version and names.
        public static void SetGame(string version, string productName, string companyName)
        {
            Application.version = version ?? Application.version;
            Application.productName = productName ?? Application.productName;
            Application.companyName = companyName ?? Application.companyName;
        }

        internal static void SetFocus(bool focused)
        {
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }

        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            Debug.Log("Application.Quit(" + exitCode + ")");
            Engine.Quit();
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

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
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message);

        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            Application.CallLogCallback(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed");
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message);
            }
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
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static float dpi => 96f;

        public static bool fullScreen { get; set; } = true;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public static partial class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();

        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown processor";

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "Null Device";

        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;

        public static int graphicsMemorySize => 0;

        public static string deviceUniqueIdentifier => Environment.MachineName;

        public static string deviceName => Environment.MachineName;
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
