using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using DamageInsight.Crash;
using DamageInsight.Lang;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Other co-op mods that cannot run beside this one's co-op, and what to show when one is found.
    /// </summary>
    public static class CoopConflicts
    {
        public const string OnlineCoopBeta = "OnlineCoopBeta (GalvaLix)";
        public const string FourPlayerCoop = "Skul4PlayerCoop (Raldavel)";

        /// <summary>
        /// "co-?op" matches both "coop" and "co-op", so almost any name with "coop" in it counts.
        /// </summary>
        static readonly Regex CoopName = new Regex("onlinecoop|4playercoop|co-?op|multiplayer", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>What was found when this was scanned, empty until then.</summary>
        public static IReadOnlyList<string> Found { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// What to call a name found by a scan, or null when the name is something else.
        /// </summary>
        /// <remarks>
        /// A name may be an assembly, a plugin id or a file. This mod's own names never count; the two known co-op mods
        /// get their labels, and any other name that says co-op or multiplayer counts as itself.
        /// </remarks>
        public static string Classify(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string s = name.Trim();
            // ".dll" is stripped, so a file and its assembly classify alike.
            if (s.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
            // This mod's own names are checked first because they would otherwise match the co-op
            // pattern.
            if (s.IndexOf("SkulInsight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.StartsWith("DamageInsight", StringComparison.OrdinalIgnoreCase)) return null;
            // The two known mods are checked before the general pattern, so they get their labels
            // instead of their raw names.
            if (s.StartsWith("SkulOnlineCoop", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("com.codex.skul.onlinecoop.v1", StringComparison.OrdinalIgnoreCase)) return OnlineCoopBeta;
            if (s.IndexOf("4PlayerCoop", StringComparison.OrdinalIgnoreCase) >= 0) return FourPlayerCoop;
            // A co-op mod other than the two named above, whatever it is called.
            return CoopName.IsMatch(s) ? s : null;
        }

        /// <summary>
        /// Look for them in what is loaded: assemblies, BepInEx plugin ids, and the files in the plugins directory.
        /// </summary>
        public static void Scan()
        {
            // Case is ignored, so a mod seen as an assembly, a plugin and a file counts once.
            // Found comes out sorted.
            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var where = new List<string>();
            // Blank names, and plugins without metadata, classify as null and are skipped.
            void Take(string name, string source)
            {
                string label = Classify(name);
                if (label == null) return;
                found.Add(label);
                where.Add(source + " '" + name + "'");
            }

            // Each source has its own try, so one that fails still leaves the others read and
            // their finds kept.
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) Take(a.GetName().Name, "assembly");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] other co-op mods: assemblies not read (" + e.Message + ")");
            }

            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    Take(info?.Metadata?.GUID, "plugin");
                    Take(info?.Metadata?.Name, "plugin");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] other co-op mods: plugins not read (" + e.Message + ")");
            }

            // The folders this loader reads before anything else is running, so a library copied there is still seen.
            foreach (string dir in new[] { Paths.PatcherPluginPath, Paths.PluginPath })
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string file in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
                    {
                        // The source names the folder the file sits in, for example "file
                        // plugins/".
                        Take(Path.GetFileName(file), "file " + Path.GetFileName(Path.GetDirectoryName(file)) + "/");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Coop] other co-op mods: " + dir + " not read (" + e.Message + ")");
                }
            }

            // Found is replaced only once the scan is done.
            Found = found.ToArray();
            if (Found.Count > 0) CrashReporter.Note("other co-op mod(s) found: " + string.Join(", ", Found) + "; co-op hosting and joining blocked");
            if (Found.Count > 0) Plugin.Log.LogWarning("[Coop] other co-op mod(s) found: " + string.Join(", ", Found) + " (" +
                                                       string.Join("; ", where.Distinct().Take(12)) + "). Hosting and joining are blocked until they are off.");
            else Plugin.Log.LogInfo("[Coop] other co-op mods: none found");
        }

        /// <summary>For the menu preview, which should show the panel without a game installed around it.</summary>
        internal static void PretendFound(params string[] names)
        {
            // A later Scan overwrites this.
            Found = names;
        }

        /// <summary>
        /// Co-op is on, but the preloader's reads are missing although it was checked and not turned off.
        /// </summary>
        public static bool PreloaderBroken =>
            Plugin.CoopEnabled?.Value == true &&
            PlayerReadsBridge.Reads == null &&
            !PlayerReadsBridge.Status.StartsWith("off", StringComparison.Ordinal) &&
            !PlayerReadsBridge.Status.StartsWith("not checked", StringComparison.Ordinal);

        /// <summary>What to show when this cannot be played with, or null when it can.</summary>
        public static string Blocker
        {
            get
            {
                // A conflicting mod is reported ahead of a broken preloader, and only one message
                // is ever returned.
                if (Found.Count > 0) return Loc.T("Another co-op mod is installed: turn it off or uninstall it, then restart Skul.");
                if (PreloaderBroken) return Loc.T("Co-op is not installed completely: reinstall SkulInsight QoL, then restart Skul.");
                return null;
            }
        }

        public static string Summary => Found.Count > 0 ? "other co-op mods: " + string.Join(", ", Found) : "preloader: " + PlayerReadsBridge.Status;
    }
}
