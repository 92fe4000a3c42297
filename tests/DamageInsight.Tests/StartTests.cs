using System.IO;
using System.Linq;
using DamageInsight.Coop;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The plugin's start as the host runs it: settings, patches, parts.</summary>
    [Collection("Program")]
    public class StartTests
    {
        readonly StartedProgram _program;

        public StartTests(StartedProgram program)
        {
            _program = program;
        }

        [Fact]
        public void StartBindsEverySettingAppliesThePatchesAndStartsEachPart()
        {
            // Every setting is in the config file, with its default; co-op's switch where the preloader reads it.
            var cfg = File.ReadAllText(Path.Combine(_program.Game, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"));
            Assert.Contains("[Coop]", cfg);
            Assert.Contains("Enabled = false", cfg);
            Assert.Contains("RoomRestartKey = F5", cfg);
            Assert.False(Plugin.CoopEnabled.Value);
            Assert.Equal(100, Plugin.RunHistoryKeep.Value);

            // The attribute-declared patches are in; those the code applies on demand are not.
            Assert.Contains("patch classes applied", _program.Log);
            Assert.DoesNotContain("not applied", _program.Log);
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.Contains(AccessTools.Method(typeof(Characters.Health), "TakeDamage", new[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() }), patched);
            Assert.DoesNotContain(patched, m => Harmony.GetPatchInfo(m).Prefixes.Any(p => p.PatchMethod.DeclaringType.Name == "SaveIsolationPatches"));

            // The parts that nothing else adds are on the plugin's object, and the preloader check answered.
            Assert.NotNull(Plugin.Instance.GetComponent<UI.WhatsNew>());
            Assert.NotNull(Plugin.Instance.GetComponent<Codex.CodexWindow>());
            Assert.NotNull(Plugin.Instance.GetComponent<Crash.PerfMonitor>());
            Assert.Equal("off", PlayerReadsBridge.Status);
        }
    }
}
