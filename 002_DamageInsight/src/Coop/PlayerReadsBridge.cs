using System;
using System.Reflection;
using Characters;
using Level;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The bridge to the preloader's player-read registry, found by name in the game's assembly and read by reflection only.
    /// When its API version and reviewed read list match, it is handed this side's owner and target resolvers.
    /// </summary>
    public static class PlayerReadsBridge
    {
        public const int ApiVersion = 1;

        /// <summary>The hash of the reviewed list of player reads.</summary>
        public const string ReviewedSitesHash = "2fd2200b15a1d55d";

        /// <summary>The registry type, once accepted.</summary>
        public static Type Reads
        {
            get;
            private set;
        }

        /// <summary>What the bridge found, for display.</summary>
        public static string Status
        {
            get;
            private set;
        } = "not checked";

        /// <summary>Why the registry can't be used, or null when it can.</summary>
        public static string Problem(int apiVersion, int unclassifiedSites, string sitesHash)
        {
            // The checks run in order, and the first failure found is the one reported.
            if (apiVersion != ApiVersion)
            {
                return string.Format("its API version is {0}, this SkulInsight needs {1}", apiVersion, ApiVersion);
            }

            if (unclassifiedSites != 0)
            {
                return string.Format("{0} player read(s) of this game version are not reviewed yet", unclassifiedSites);
            }

            // Letter case in the hash is ignored.
            if (!string.Equals(sitesHash, ReviewedSitesHash, StringComparison.OrdinalIgnoreCase))
            {
                return "its player reads (" + sitesHash + ") differ from the reviewed list (" + ReviewedSitesHash + ")";
            }

            return null;
        }

        /// <summary>Looks for the registry, checks it, and sets the resolvers on it.</summary>
        public static void Check(bool coopEnabled)
        {
            Type reads = null;
            try
            {
                // With false, a missing type gives null instead of an exception.
                reads = typeof(LevelManager).Assembly.GetType("SkulInsightCoop.PlayerReads", false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] preloader check failed: " + e.Message);
            }

            if (reads == null)
            {
                Status = coopEnabled ? "missing: the preloader didn't run (patchers/SkulInsight)" : "off";
                if (coopEnabled)
                {
                    Plugin.Log.LogWarning("[Coop] [Coop] Enabled is on but the preloader didn't run: " + Status);
                }

                return;
            }

            // Missing constants fall back to -1 and "". Neither can pass Problem, so a registry
            // lacking them is refused.
            var apiVersion = Constant(reads, "ApiVersion", -1);
            var siteCount = Constant(reads, "SiteCount", -1);
            var unclassified = Constant(reads, "UnclassifiedSites", -1);
            var sitesHash = Constant(reads, "SitesHash", "");
            var problem = Problem(apiVersion, unclassified, sitesHash);
            if (problem != null)
            {
                Status = "refused: " + problem;
                Plugin.Log.LogWarning("[Coop] the preloader's player reads can't be used: " + problem + ". Co-op stays off.");
                return;
            }

            // Reads is set only after the checks pass, and it is cleared again if the resolvers
            // cannot be set.
            Reads = reads;
            try
            {
                // The casts pick the exact delegate type. If the field's type differs, SetValue
                // throws, which the catch turns into a refusal.
                reads.GetField("Owner")?.SetValue(null, (Func<LevelManager, object, int, Character>)CoopTargeting.ResolveOwner);
                reads.GetField("Target")?.SetValue(null, (Func<LevelManager, object, int, Character>)CoopTargeting.ResolveTarget);
            }
            catch (Exception e)
            {
                Reads = null;
                Status = "refused: the resolvers could not be set (" + e.Message + ")";
                Plugin.Log.LogWarning("[Coop] " + Status);
                return;
            }

            Status = string.Format("ready: {0} player reads, list {1}", siteCount, sitesHash);
            Plugin.Log.LogInfo("[Coop] preloader " + Status + " (Owner and Target resolvers set)");
        }

        /// <summary>A public static field's value, or the fallback when it is missing or of another type.</summary>
        private static T Constant<T>(Type type, string name, T fallback)
        {
            try
            {
                // A value of another type falls back: a long ApiVersion would read as -1.
                return type.GetField(name, BindingFlags.Static | BindingFlags.Public)?.GetValue(null) is T value ? value : fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
