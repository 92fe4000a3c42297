using DamageInsight.Coop.Net;
using DamageInsight.Patches;
using UnityEngine;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Once the co-op route is done, shows the Codex window step by step
    /// and saves a picture after each step:
    ///   the co-op run's Party page
    ///   its Overview page for the other character
    ///   a build page (the skull card)
    ///   a build page (the Stats card)
    /// and closes the window at the end.
    /// </summary>
    internal sealed class CoopCodexTest : MonoBehaviour
    {
        // How long after the route is done before the first step.
        private const float WaitAfterRoute = 36f;

        // (seconds after the start, what to do)
        private static readonly (float delay, string step)[] Steps =
        {
            (0, "party"),
            (3, "shot 1-party"),
            (4, "teammate"),
            (7, "shot 2-teammate"),
            (8, "build"),
            (11, "shot 3-build"),
            (12, "build-stats"),
            (15, "shot 4-build-stats"),
            (16, "close"),
        };

        private int _step;
        private float _start = -1f;

        private void Update()
        {
            Guard.Run("Co-op Codex test", () =>
            {
                // Nothing runs until the route reports finished, and nothing runs once every step
                // has run.
                if (_step >= Steps.Length || !CoopAutoRun.Finished)
                    return;

                if (_start < 0f)
                {
                    // The first frame after the route ends only sets the start time, pushed
                    // WaitAfterRoute ahead. If the route finishes at 100 s, "party" runs at 136 s
                    // and "close" at 152 s.
                    _start = Time.unscaledTime + WaitAfterRoute;
                    Plugin.Log.LogInfo($"[CoopTest] codex test: the route is done, pictures in {WaitAfterRoute:0} s");
                    return;
                }
                var (delay, step) = Steps[_step];
                // Steps are in rising delay order, so only the next one needs checking, and at
                // most one step runs per frame.
                if (Time.unscaledTime - _start < delay)
                    return;
                // The index moves on before the step acts, so a step that throws is not tried
                // again on the next frame.
                _step++;

                var session = CoopRuntime.Instance?.Session;
                // The other character: slot 1 from slot 0 (or without a
                // session), slot 0 from any other slot.
                int other = session == null || session.LocalSlot == 0 ? 1 : 0;

                // Stays true for shots and close, so the missing-run note can only follow a page
                // lookup.
                bool found = true;
                if (step.StartsWith("shot "))
                    CoopShots.Extra("codex-" + step.Substring(5));
                else if (step == "party")
                    found = Codex.CodexWindow.TestShowCoopRun(History.RunPages.Tab.Party, -1);
                else if (step == "teammate")
                    found = Codex.CodexWindow.TestShowCoopRun(History.RunPages.Tab.Overview, other);
                else if (step == "build")
                    found = Codex.CodexWindow.TestShowBuild(other, "you:skull0");
                else if (step == "build-stats")
                    found = Codex.CodexWindow.TestShowBuild(other, "you:stats");
                else if (step == "close")
                {
                    Codex.CodexWindow.TestClose();
                    CoopTrace.Write("codex-test-done", CoopWorld.CurrentRoom());
                }

                Plugin.Log.LogInfo($"[CoopTest] codex test: {step}" + (found ? "" : " (no co-op run in the run history)"));
            });
        }
    }
}
