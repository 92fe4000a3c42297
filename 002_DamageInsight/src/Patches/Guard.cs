using System;
using System.Collections.Generic;

namespace DamageInsight.Patches;

/// <summary>
/// Runs a step so that a failure in it is reported and the game goes on without it.
/// What is caught reaches the crash reporter; each failing step is logged once.
/// </summary>
public static class Guard
{
    static readonly HashSet<string> Reported = new HashSet<string>();

    public static void Run(string where, Action action)
    {
        try { action(); }
        catch (Exception e) { Report(where, e); }
    }

    public static string Text(string where, Func<string> text)
    {
        // A null result becomes "", so callers can always concatenate.
        try { return text() ?? ""; }
        catch (Exception e) { Report(where, e); return ""; }
    }

    public static void Report(string where, Exception e)
    {
        Crash.CrashReporter.Caught(where, e);
        // Every failure reaches the crash reporter, but HashSet.Add is false for a repeated label,
        // so each step warns only once.
        if (Reported.Add(where)) Plugin.Log.LogWarning($"{where} failed; the game continues without it (logged once): {e}");
    }
}
