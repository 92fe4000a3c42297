using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>
    /// The program started as the player starts it, in its own process, with co-op switched in the config file. In the
    /// started program's collection, so that its copy never races the in-process program for the real save's lock.
    /// </summary>
    [Collection("Program")]
    public class CoopStartTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CoopSwitchInTheConfigFileDecidesThePreloaderTheCheckAndTheCoopParts(bool coop)
        {
            var game = Path.Combine(Path.GetTempPath(), "di-coopstart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"),
                "[Coop]\nEnabled = " + (coop ? "true" : "false") + "\n");
            try
            {
                StartedProgram.RunHost(game, "", "--frames", "60");

                var log = File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log"));
                var started = log.Split('\n').Single(l => l.Contains(MyPluginInfo.PLUGIN_VERSION + " started: "));
                Assert.Contains(coop ? "Co-op is on ([Coop] Enabled = true)" : "Co-op is off", log);
                Assert.Contains("0 failed", log);
                if (coop)
                {
                    // The preloader's list of the stand-in game is not the reviewed one: the plugin's check refuses it.
                    Assert.Contains("[Coop] the preloader's player reads can't be used", log);
                    Assert.Contains("[Coop] Steam co-op ready", log);
                    Assert.Contains("CoopRuntime, CoopWindow, CoopChat", started);
                }
                else
                {
                    Assert.DoesNotContain("player reads can't be used", log);
                    Assert.DoesNotContain("preloader didn't run", log);
                    Assert.DoesNotContain("CoopRuntime", started);
                }
            }
            finally
            {
                try { Directory.Delete(game, true); }
                catch (IOException) { }
            }
        }
    }
}
