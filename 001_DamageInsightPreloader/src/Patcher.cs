using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace DamageInsight.Preloader
{
    // Rewrites Assembly-CSharp.dll before the game loads it: the player reads
    // are rewritten, and the list is logged so each game's log can be
    // compared.
    public static class Patcher
    {
        static readonly ManualLogSource Log = Logger.CreateLogSource("SkulInsight Preloader");

        /// <summary>
        /// BepInEx hands only these assemblies to Patch.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> TargetDLLs
        {
            get { return new[] { "Assembly-CSharp.dll" }; }
        }

        public static void Patch(AssemblyDefinition assembly)
        {
            // why keeps the reason of the switch that decided. The config file is read only when
            // the start option is absent.
            string why;
            // A start option turns co-op on first; otherwise the config file decides.
            if (!CoopGate.FromStartOptions(Environment.GetCommandLineArgs(), out why)
                && !CoopGate.IsOn(Path.Combine(Paths.ConfigPath, CoopGate.ConfigFileName), out why))
            {
                Log.LogInfo("Co-op is off (" + why + "): the game's code is not changed.");
                return;
            }

            // A failure is logged, not rethrown.
            try
            {
                var sites = PlayerReads.Patch(assembly.MainModule);
                if (sites == null)
                {
                    // Already rewritten: nothing to change here.
                    Log.LogInfo("Co-op: the player reads were already rewritten.");
                    return;
                }
                // Counts per kind in the enum's order, e.g. "Local 40, Owner 12".
                var byKind = string.Join(", ",
                    sites.GroupBy(s => s.Kind).OrderBy(g => g.Key)
                         .Select(g => g.Key + " " + g.Count()));
                Log.LogInfo("Co-op is on (" + why + "): " + sites.Count + " player reads (" + byKind + "); list " + PlayerReads.Hash(sites) + ".");
                // Every undecided site is counted, but the warning lists only the first ten keys.
                var undecided = sites.Where(s => !s.Classified).ToList();
                if (undecided.Count > 0)
                {
                    // Left local: the game keeps the same behaviour it has with
                    // the switch off.
                    Log.LogWarning("Co-op: " + undecided.Count + " player reads have no rule (a game update?) and stay local: "
                        + string.Join(", ", undecided.Take(10).Select(s => s.Key)));
                }
            }
            catch (Exception e) { Log.LogError("Co-op: rewriting the player reads failed: " + e); }
        }
    }
}
