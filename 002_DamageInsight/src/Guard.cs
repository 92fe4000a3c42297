using System;
using System.Collections.Generic;
using DamageInsight.Crash;

namespace DamageInsight
{
    // Runs a patch's extra work, timed, so that an exception in it is reported and the game goes on.
    public static class Guard
    {
        /// <summary>
        /// Holds each site name already warned about; entries are never removed.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Run(string where, Action action)
        {
            using (Perf.Measure(where))
            {
                try { action(); }
                catch (Exception e) { Report(where, e); }
            }
        }

        // Returns the text, or an empty string when it is null or fails.
        public static string Text(string where, Func<string> text)
        {
            // A null text also becomes empty, so callers can append the result directly; the
            // timing covers failed calls too.
            using (Perf.Measure(where)) try { return text() ?? ""; }
                catch (Exception e) { Report(where, e); return ""; }
        }

        // Every failure goes to the crash reporter; the log gets one warning per site.
        public static void Report(string where, Exception e)
        {
            CrashReporter.Caught(where, e);
            if (Reported.Add(where)) Plugin.Log.LogWarning(where + " failed; the game continues without it (logged once): " + e);
        }
    }
}
