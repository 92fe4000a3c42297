using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DamageInsight.Mods;
using DamageInsight.UI;
using UnityEngine;
using Xunit;
using static DamageInsight.Tests.StartedProgram;

namespace DamageInsight.Tests
{
    /// <summary>The mods window (pause menu, Mods) and the update notice, with the catalogue served by stubs/Servers.</summary>
    [Collection("Program")]
    public class ModsTests
    {
        readonly StartedProgram _program;

        public ModsTests(StartedProgram program)
        {
            _program = program;
        }

        [Fact]
        public void ModsWindowListsInstalledModsAndTheServersPackagesSearchesAndSorts()
        {
            var plugin = Path.Combine(_program.Game, "BepInEx", "plugins", "Tester-Alpha_Mod");
            Directory.CreateDirectory(plugin);
            File.WriteAllText(Path.Combine(plugin, "manifest.json"), "{\"name\":\"Alpha_Mod\",\"version_number\":\"1.2.0\",\"description\":\"a test mod\"}");
            File.WriteAllBytes(Path.Combine(plugin, "Alpha.dll"), new byte[0]);
            using (var catalogue = new Catalogue())
            {
                catalogue.Package("Tester-Alpha_Mod", "1.2.0", "2024-01-01T00:00:00Z", 10, "the first");
                catalogue.Package("Tester-Beta_Mod", "2.0.0", "2023-01-01T00:00:00Z", 500, "the second");
                catalogue.Package("Other-Gamma_Tool", "0.3.0", "2025-01-01T00:00:00Z", 50, "the third");
                try
                {
                    _program.Frames(2, "Escape", "click Mods");
                    var screen = WaitFor(() => _program.Frames(10), s => s.Contains("Gamma Tool"));

                    // The catalogue's packages by last update, the installed mod beside them with its version.
                    Assert.Equal(new[] { "Gamma Tool", "Alpha Mod", "Beta Mod" }, Listed(screen));
                    var mine = screen.Substring(screen.IndexOf("Your mods", StringComparison.Ordinal));
                    Assert.Contains("Alpha Mod  <size=75%><color=#9C97C4>v1.2.0", mine);
                    Assert.Contains(MyPluginInfo.PLUGIN_NAME, mine);
                    Assert.Contains("3 mods", screen);

                    Assert.Equal(new[] { "Beta Mod", "Gamma Tool", "Alpha Mod" }, Listed(_program.Frames(10, "click Sort: last updated")));

                    screen = _program.Frames(10, "click Search mods…", "type TESTER");
                    Assert.Equal(new[] { "Beta Mod", "Alpha Mod" }, Listed(screen));
                    Assert.Contains("2 mods", screen);
                    _program.Frames(1, "type");
                }
                finally
                {
                    if (ModManagerWindow.IsOpen) _program.Frames(1, "click Close");
                    _program.Frames(2, "Escape");
                    Directory.Delete(plugin, true);
                }
                Assert.False(ModManagerWindow.IsOpen);
            }
        }

        [Fact]
        public void NewerReleaseOfTheModOnTheServerShowsTheUpdateNoticeInTown()
        {
            var own = new Version(MyPluginInfo.PLUGIN_VERSION);
            var newer = (own.Major + 1) + ".0.0";
            using (var catalogue = new Catalogue())
            {
                catalogue.Package(ThunderstoreCatalog.OwnPackage, newer, "2025-01-01T00:00:00Z", 1, "the mod");
                var old = Plugin.Instance.GetComponent<UpdateNotice>();
                var seen = Plugin.LastVersionSeen.Value;
                try
                {
                    // The notice asks once, at the start: the part starts again as the plugin adds it.
                    UnityEngine.Object.Destroy(old);
                    Plugin.Instance.gameObject.AddComponent<UpdateNotice>();
                    WaitFor(() => _program.Frames(5), _ => UpdateNotice.Latest != null);
                    Assert.Equal(newer, UpdateNotice.Latest);
                    Assert.True(UpdateNotice.Outdated);

                    // Four seconds in town, then the notice (for a player who has read this version's news).
                    WhatsNew.CloseIfOpen();
                    Plugin.LastVersionSeen.Value = MyPluginInfo.PLUGIN_VERSION;
                    var screen = _program.Frames(260);
                    Assert.Contains("Update available", screen);
                    Assert.Contains(newer + " is out. Your version is outdated: " + MyPluginInfo.PLUGIN_VERSION, screen);
                    _program.Frames(1, "click Got it");
                    Assert.False(UpdateNotice.IsOpen);
                }
                finally
                {
                    // As the start found it: no release known.
                    typeof(UpdateNotice).GetProperty("Latest").SetValue(null, null);
                    Plugin.LastVersionSeen.Value = seen;
                }
            }
        }

        [Theory]
        [InlineData("2.10.0", "2.9.0", true)]
        [InlineData("1.0.0", "1.0.0", false)]
        [InlineData("2", "1.9", true)]
        [InlineData("", "1.0", false)]
        [InlineData("1.1.0-beta", "1.0.0", false)]
        public void IsNewerComparesVersionsByNumber(string newer, string older, bool expected)
        {
            Assert.Equal(expected, ThunderstoreCatalog.IsNewer(newer, older));
        }

        /// <summary>The titles of the catalogue's rows, in the order shown (the installed panel left out).</summary>
        static string[] Listed(string screen)
        {
            var store = screen.Substring(0, screen.IndexOf("Your mods", StringComparison.Ordinal));
            return store.Split('\n').Where(l => l.Contains("  <size=70%>")).Select(l => l.Substring(0, l.IndexOf("  <size=70%>", StringComparison.Ordinal))).ToArray();
        }

        /// <summary>stubs/Servers on a free 127.0.0.1 port with a folder of packages, the catalogue's fixed address
        /// mapped to it for as long as it lives.</summary>
        sealed class Catalogue : IDisposable
        {
            readonly HttpListener _server;
            readonly string _folder = Path.Combine(Path.GetTempPath(), "di-packages-" + Guid.NewGuid().ToString("N"));
            readonly string _urls = Environment.GetEnvironmentVariable("UNITY_STANDIN_URLS");

            public Catalogue()
            {
                Directory.CreateDirectory(_folder);
                Servers.Server.PackagesFolder = _folder;
                var port = FreePort();
                _server = Servers.Server.Start("http://127.0.0.1:" + port + "/");
                Environment.SetEnvironmentVariable("UNITY_STANDIN_URLS", "https://thunderstore.io=http://127.0.0.1:" + port);
            }

            public void Package(string fullName, string version, string updated, int downloads, string description)
            {
                File.WriteAllText(Path.Combine(_folder, fullName + ".json"),
                    "{\"date_updated\":\"" + updated + "\",\"categories\":[\"Mods\"],\"versions\":[{\"version_number\":\"" + version
                    + "\",\"description\":\"" + description + "\",\"downloads\":" + downloads + ",\"dependencies\":[]}]}");
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("UNITY_STANDIN_URLS", _urls);
                _server.Stop();
                Servers.Server.PackagesFolder = null;
                Directory.Delete(_folder, true);
            }
        }
    }
}
