/*
 * Checks the plugin as started inside the game host by the shared StartedProgram fixture. The
 * checks cover its config file, its Harmony patches, its components, its localisation and its UI
 * chips. Tests drive the game through _program.Frames, passing key or click commands, and read
 * back the screen text and _program.Log. Tests that change global settings or create objects
 * restore or destroy them in a finally and then run a frame. That leaves later tests in the
 * collection the same starting state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DamageInsight.Coop;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.UI;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The plugin's start as the host runs it: settings, patches, parts.</summary>
    [Collection("Program")]
    public class StartTests
    {
        /// <summary>
        /// The fixture is shared by the whole "Program" collection, whose tests xUnit runs one at a
        /// time, so state changed here carries over to later tests.
        /// </summary>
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
            // Co-op defaults to off and sits in the [Coop] section, the same entry CoopGate reads.
            Assert.Contains("Enabled = false", cfg);
            Assert.Contains("RoomRestartKey = F5", cfg);
            Assert.False(Plugin.CoopEnabled.Value);
            Assert.Equal(100, Plugin.RunHistoryKeep.Value);

            // The attribute-declared patches are in; those the code applies on demand are not.
            Assert.Contains("patch classes applied", _program.Log);
            // No patch class failed while the plugin started.
            Assert.DoesNotContain("not applied", _program.Log);
            var patched = Harmony.GetAllPatchedMethods().ToList();
            // The TakeDamage overload is picked by its exact parameter types: Damage and double,
            // both by ref.
            Assert.Contains(AccessTools.Method(typeof(Characters.Health), "TakeDamage", new[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() }), patched);
            // None of the classes the code applies on demand is among the start's own patches (other Harmony ids apply them).
            var onDemand = new[] { "NoPuppetMainLoop", "SaveIsolationPatches", "CameraOnHost", "SameBackground", "EffectCensus", "ProjectileCensus" };
            // All four patch kinds are gathered, and only those owned by the plugin's GUID are
            // checked against the on-demand list.
            Assert.DoesNotContain(patched.Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == MyPluginInfo.PLUGIN_GUID), p => onDemand.Contains(p.PatchMethod.DeclaringType.Name));

            // The parts that nothing else adds are on the plugin's object, and the preloader check answered.
            Assert.NotNull(Plugin.Instance.GetComponent<UI.WhatsNew>());
            Assert.NotNull(Plugin.Instance.GetComponent<Codex.CodexWindow>());
            Assert.NotNull(Plugin.Instance.GetComponent<Crash.PerfMonitor>());
            // With co-op at its default of off, the bridge reports "off".
            Assert.Equal("off", PlayerReadsBridge.Status);
        }

        /// <summary>
        /// The target method does not exist, so applying this class must fail.
        /// </summary>
        [HarmonyPatch(typeof(StartTests), "NoSuchMethod")]
        private static class MissingTarget
        {
            private static void Postfix()
            {
            }
        }

        [HarmonyPatch(typeof(StartTests), nameof(Two))]
        private static class AddsOne
        {
            /// <summary>
            /// The postfix takes __result by ref, so it changes the returned value from 2 to 3.
            /// </summary>
            private static void Postfix(ref int __result)
            {
                __result++;
            }
        }

        /// <summary>
        /// NoInlining keeps callers going through the method Harmony patches; an inlined call would
        /// skip the postfix and still return 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Two()
        {
            return 2;
        }

        [Fact]
        public void PatchClassWithMissingTargetGivesAnErrorAndTheNextStillApplies()
        {
            // A unique Harmony id lets UnpatchAll in the finally remove only this test's patches.
            var harmony = new Harmony("tests.patchregistry." + Guid.NewGuid().ToString("N"));
            try
            {
                // Apply reports the failure in its result (Ok, Error, PatchedMethods) instead of
                // throwing, so the next class can still be applied.
                var missing = PatchRegistry.Apply(harmony, typeof(MissingTarget));
                Assert.False(missing.Ok);
                Assert.NotNull(missing.Error);
                Assert.Equal(0, missing.PatchedMethods);

                var next = PatchRegistry.Apply(harmony, typeof(AddsOne));
                Assert.True(next.Ok);
                Assert.Equal(1, next.PatchedMethods);
                Assert.Equal(3, Two());
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }

        [Fact]
        public void TheModsEmptyLanguageFollowsTheGamesAndItsOwnSettingComesFirst()
        {
            // Both language settings are saved here and restored in the finally, because the
            // fixture is shared.
            var gameBefore = Data.GameData.Settings.language;
            var ownBefore = Plugin.Language.Value;
            try
            {
                // The game set to Japanese, the mod's Language empty: the inventory's gear names (the game's) and the
                // mod's numbers in their descriptions read in Japanese.
                Data.GameData.Settings.language = "Japanese";
                // An empty mod language means the game's language is followed.
                Plugin.Language.Value = "";
                var screen = Inventory();
                Assert.Contains("スカル\n", screen);
                Assert.Contains(">通常攻撃:</color>", screen);

                // The mod's own setting comes first; a language the mod does not know is English.
                Plugin.Language.Value = "ko";
                Assert.Contains(">기본 공격:</color>", Inventory());
                Plugin.Language.Value = "";
                // A language the mod does not know falls back to English.
                Data.GameData.Settings.language = "Klingon";
                screen = Inventory();
                Assert.Contains("Skull\n", screen);
                Assert.Contains(">Basic attack:</color>", screen);
            }
            finally
            {
                Data.GameData.Settings.language = gameBefore;
                Plugin.Language.Value = ownBefore;
                // One frame lets the restored settings take effect before Loc.Current is checked.
                _program.Frames(1);
            }
            Assert.Equal("en", Loc.Current);
        }

        /// <summary>The inventory's screen, opened with its key and closed again.</summary>
        string Inventory()
        {
            // The screen text is taken while the inventory is open; the extra Tab closes it so
            // later tests start without it.
            var screen = _program.Frames(2, "", "Tab");
            _program.Frames(1, "Tab");
            return screen;
        }

        [Theory]
        [InlineData(1, "1 hit")]
        [InlineData(0, "0 hits")]
        [InlineData(2, "2 hits")]
        public void CountsPickOneOrMany(int n, string text)
        {
            // Only a count of 1 takes the singular form; 0 and 2 take the plural.
            Assert.Equal(text, Loc.P("{0} hit", "{0} hits", n));
        }

        [Fact]
        public void FormattedNumbersDoNotFollowThePlayersCulture()
        {
            var before = CultureInfo.CurrentCulture;
            // de-DE would write "1,5" and "1.234"; Loc.F must still give a point decimal and comma
            // grouping.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5 s, 1,234", Loc.F("{0} s, {1:N0}", 1.5, 1234));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void ChipRunsItsActionAndAFailingActionIsCaughtAndLogged()
        {
            var canvas = UiKit.OverlayCanvas("tests chip " + Guid.NewGuid().ToString("N"), 0);
            try
            {
                var clicks = 0;
                // Click sounds are off, and "click Count" clicks the chip by its label.
                var chip = new UiKit.Chip(canvas.transform, "Count", 0f, 0f, 100f, () => clicks++) { ClickSound = false };
                _program.Frames(1, "click Count");
                Assert.Equal(1, clicks);

                // A unique label means the log match can only come from this chip's failure.
                var label = "Fails " + Guid.NewGuid().ToString("N");
                var failing = new UiKit.Chip(canvas.transform, label, 0f, 40f, 100f, () => throw new InvalidOperationException("test"));
                failing.ClickSound = false;
                _program.Frames(1, "click " + label);
                // The thrown exception does not escape the frame; it is caught and logged as
                // "Button <label> failed".
                Assert.Contains("Button " + label + " failed", _program.Log);
            }
            finally
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
                // Destroy takes effect at the end of a frame, so one frame runs to remove the
                // canvas before the next test.
                _program.Frames(1);
            }
        }
    }
}
