using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>
    /// The program started once for the tests that need it, through the host's own steps: the game folder, the
    /// preloader, the game's boot and the plugin loaded by the chainloader. Harmony patches the process's assemblies,
    /// so every such test shares this one start.
    /// </summary>
    public sealed class StartedProgram
    {
        public readonly string Game;

        public StartedProgram()
        {
            Game = Path.Combine(Path.GetTempPath(), "di-tests-" + Guid.NewGuid().ToString("N"));
            // The fixed addresses the code names (the mod catalogue) are sent to this machine; a test that serves them
            // maps them to its own server.
            if (Environment.GetEnvironmentVariable("UNITY_STANDIN_URLS") == null)
                Environment.SetEnvironmentVariable("UNITY_STANDIN_URLS", "https://=http://127.0.0.1:9/");
            Host.Program.LayOut(Game);
            Host.Program.RunPreloader();
            Host.Program.Boot();
            Host.Program.LoadPlugins();
            // The first start's welcome waits in the castle for the player's choice; here it counts as made, so that it
            // does not open during one test's frames and take another test's keys (UiTests arranges a first start).
            DamageInsight.Plugin.LastVersionSeen.Value = MyPluginInfo.PLUGIN_VERSION;
            Frames(3);
        }

        /// <summary>Runs frames: each of the start's input lines (keys, click, type, drag) on the next frame, then the
        /// frames left without keys; gives what `screen` prints after them. A line that nothing shown takes (it runs no
        /// frame) fails the test.</summary>
        public string Frames(int frames, params string[] lines)
        {
            foreach (var line in lines)
            {
                var ran = Host.Program.Run(-1, new StringReader(line + "\n"), TextWriter.Null);
                Assert.True(ran == 1 || line == "screen", "Nothing shown takes the line: " + line);
                frames -= ran;
            }
            Host.Program.Run(frames, null, TextWriter.Null);
            var screen = new StringWriter();
            Host.Program.Screen(screen);
            return screen.ToString();
        }

        /// <summary>The log written so far.</summary>
        public string Log => Read(Path.Combine(Game, "BepInEx", "LogOutput.log"));

        /// <summary>A file that the program may still be writing.</summary>
        public static string Read(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(file))
                return reader.ReadToEnd();
        }

        /// <summary>Runs frames until the screen is done, up to ten seconds: the local server answers on other threads,
        /// slower while other tests run.</summary>
        public static string WaitFor(Func<string> frames, Func<string, bool> done)
        {
            for (var i = 0; i < 1000; i++)
            {
                var screen = frames();
                if (done(screen))
                    return screen;
                System.Threading.Thread.Sleep(10);
            }
            throw new TimeoutException("not reached");
        }

        /// <summary>The active canvas whose name ends so.</summary>
        public static Canvas Canvas(string name) =>
            UnityEngine.Object.FindObjectsOfType<Canvas>().Single(c => c.gameObject.activeInHierarchy && c.name.EndsWith(name, StringComparison.Ordinal));

        /// <summary>A free port on 127.0.0.1.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    [CollectionDefinition("Program")]
    public sealed class ProgramCollection : ICollectionFixture<StartedProgram>
    {
    }
}
