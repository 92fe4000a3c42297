using System;
using System.IO;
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

        /// <summary>Runs frames, pressing each key (a key name per line) on the next frame; gives what `screen` prints
        /// after them.</summary>
        public string Frames(int frames, params string[] keys)
        {
            Host.Program.Run(frames, new StringReader(string.Join("\n", keys)), TextWriter.Null);
            var screen = new StringWriter();
            Host.Program.Screen(screen);
            return screen.ToString();
        }

        /// <summary>The log written so far.</summary>
        public string Log
        {
            get
            {
                using (var file = new FileStream(Path.Combine(Game, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(file))
                    return reader.ReadToEnd();
            }
        }
    }

    [CollectionDefinition("Program")]
    public sealed class ProgramCollection : ICollectionFixture<StartedProgram>
    {
    }
}
