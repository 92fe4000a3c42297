using System;
using System.Diagnostics;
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
            // The player's Steam user, whose name the game takes from the platform.
            if (Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") == null)
                Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", SteamName);
            Host.Program.LayOut(Game);
            Host.Program.RunPreloader();
            Host.Program.Boot();
            Host.Program.LoadPlugins();
            // The first start's welcome waits in the castle for the player's choice; here it counts as made, so that it
            // does not open during one test's frames and take another test's keys (UiTests arranges a first start).
            DamageInsight.Plugin.LastVersionSeen.Value = MyPluginInfo.PLUGIN_VERSION;
            Frames(3);
        }

        /// <summary>The Steam user name of the started program.</summary>
        public static string SteamName => Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") ?? "Wren";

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

        /// <summary>Plays the input lines, a frame each; gives what `screen` prints after them.</summary>
        public string Play(params string[] lines) => Frames(lines.Length, lines);

        /// <summary>The line pressed on so many frames in a row (an empty line: frames without keys).</summary>
        public static string[] Repeat(int frames, string line = "") => Enumerable.Repeat(line, frames).ToArray();

        /// <summary>The lines that take the player from the castle to the first room's enemy, ten steps away.</summary>
        public static readonly string[] ToTheFirstEnemy = new[] { "F", "" }.Concat(Repeat(9, "RightArrow")).ToArray();

        /// <summary>The skull's attack, ten times: the first room's enemy dies of it.</summary>
        public static readonly string[] KillTheFirstEnemy = Repeat(10, "X");

        /// <summary>From the first room's enemy, once it is dead: back to its door, through the quiet room's into chapter 2
        /// (half a second in each room), and two steps to its boss.</summary>
        public static readonly string[] ToTheBoss = Repeat(3, "LeftArrow").Concat(new[] { "F" }).Concat(Repeat(30)).Concat(Repeat(6, "RightArrow"))
            .Concat(new[] { "F" }).Concat(Repeat(30)).Concat(Repeat(2, "RightArrow")).ToArray();

        /// <summary>Once the boss is dead: the boss room's exit, a step back, taken to the ending.</summary>
        public static readonly string[] TheExit = Repeat(5).Concat(new[] { "LeftArrow", "F" }).Concat(Repeat(30)).ToArray();

        /// <summary>Back in the castle, as a run's end leaves the player.</summary>
        public void BackToTheCastle()
        {
            var levels = Singletons.Singleton<Services.Service>.Instance.levelManager;
            if (levels.currentChapter.type != Level.Chapter.Type.Castle) levels.Load(Level.Chapter.Type.Castle);
            // The run history sees the castle at its next look, and ends the run.
            Frames(40);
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

        /// <summary>The host as built beside this test (same configuration and framework): stubs/Host/bin/&lt;config&gt;/&lt;tfm&gt;/Host.dll.</summary>
        public static string HostDll()
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            for (var dir = here; dir != null; dir = dir.Parent)
            {
                var dll = Path.Combine(dir.FullName, "stubs", "Host", "bin", here.Parent.Name, here.Name, "Host.dll");
                if (File.Exists(dll))
                    return dll;
            }
            throw new FileNotFoundException("Host.dll is not built beside " + AppContext.BaseDirectory);
        }

        /// <summary>Starts the host in a process of its own on the game folder with the options, hands it the input lines
        /// and waits for it to end well (exit code 0) within a minute. Its Steam user stays in the game folder; no outside
        /// address is called.</summary>
        public static void RunHost(string game, string input, params string[] options)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { HostDll(), "--game", game }.Concat(options))
                start.ArgumentList.Add(arg);
            start.Environment["STEAM_STANDIN_DIR"] = Path.Combine(game, "steam");
            start.Environment["UNITY_STANDIN_URLS"] = "https://=http://127.0.0.1:9/";
            using (var host = Process.Start(start))
            {
                host.StandardInput.Write(input);
                host.StandardInput.Close();
                var stderr = host.StandardError.ReadToEndAsync();
                var stdout = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000), "the host did not end");
                Assert.True(host.ExitCode == 0, stdout + stderr.Result);
            }
        }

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
