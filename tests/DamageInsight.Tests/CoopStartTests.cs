using System;
using System.Diagnostics;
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
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[] { HostDll(), "--game", game, "--frames", "60" })
                    start.ArgumentList.Add(arg);
                // This process's Steam user stays in the test's folder; no outside address is called.
                start.Environment["STEAM_STANDIN_DIR"] = Path.Combine(game, "steam");
                start.Environment["UNITY_STANDIN_URLS"] = "https://=http://127.0.0.1:9/";
                using (var host = Process.Start(start))
                {
                    host.StandardInput.Close();
                    var stderr = host.StandardError.ReadToEndAsync();
                    var stdout = host.StandardOutput.ReadToEnd();
                    Assert.True(host.WaitForExit(60000), "the host did not end");
                    Assert.True(host.ExitCode == 0, stdout + stderr.Result);
                }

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

        /// <summary>The host as built beside this test (same configuration and framework): stubs/Host/bin/&lt;config&gt;/&lt;tfm&gt;/Host.dll.</summary>
        internal static string HostDll()
        {
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var tfm = here.Name;
            var config = here.Parent.Name;
            for (var dir = here; dir != null; dir = dir.Parent)
            {
                var dll = Path.Combine(dir.FullName, "stubs", "Host", "bin", config, tfm, "Host.dll");
                if (File.Exists(dll))
                    return dll;
            }
            throw new FileNotFoundException("Host.dll is not built beside " + AppContext.BaseDirectory);
        }
    }
}
