using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DamageInsight.Describe;

namespace DamageInsight.Mods
{
    /// <summary>
    /// Reads the Thunderstore community's package list - https://thunderstore.io/c/skul-the-hero-slayer/
    /// <para>The endpoint has no parameters, so filtering, sorting and paging happen here.
    /// Not everything on the list is a mod: BepInEx arrives as the loader with a mod, and the desktop app is separate
    /// software.</para></summary>
    public static class ThunderstoreCatalog
    {
        public const string ListUrl = "https://thunderstore.io/c/skul-the-hero-slayer/api/v1/package/";

        public enum Sort { Updated, Downloads, Rating, Name }

        public const string OwnPackage = "MideTro-SkulInsight_QoL";

        /// <summary>BepInEx is the thing mods run on, not a mod among them.</summary>
        public static bool IsLoader(string fullName) => fullName.StartsWith("BepInEx-BepInExPack", StringComparison.OrdinalIgnoreCase);

        /// <summary>Separate software rather than a game mod - it is what installs mods, not one of them, so it does not
        /// belong on a catalogue of those.</summary>
        public static bool IsDesktopTool(string fullName) => fullName.Equals("Kesomannen-GaleModManager", StringComparison.OrdinalIgnoreCase);

        /// <summary>Every package with its versions as the list gives them; packages without a name or a version are skipped.</summary>
        public static List<Package> Parse(string json)
        {
            var packages = new List<Package>();
            // A body that is not a JSON array gives an empty list rather than an exception.
            if (GearDoc.ParseRaw(json) is not List<object> all) return packages;
            foreach (var raw in all.OfType<Dictionary<string, object>>())
            {
                // Missing or mistyped fields fall back to "", 0, false or DateTime.MinValue
                // through the helpers below, so one odd entry never stops the parse.
                var package = new Package
                {
                    FullName = Str(raw, "full_name"),
                    Owner = Str(raw, "owner"),
                    Name = Str(raw, "name"),
                    Url = Str(raw, "package_url"),
                    Rating = (int)Num(raw, "rating_score"),
                    Pinned = Bool(raw, "is_pinned"),
                    Deprecated = Bool(raw, "is_deprecated"),
                    Nsfw = Bool(raw, "has_nsfw_content"),
                    Updated = Date(Str(raw, "date_updated"))
                };
                // Entries in categories or dependencies that are not strings are dropped.
                if (raw.TryGetValue("categories", out var categories) && categories is List<object> cats) package.Categories.AddRange(cats.OfType<string>());
                if (raw.TryGetValue("versions", out var versions) && versions is List<object> vs)
                    foreach (var raw2 in vs.OfType<Dictionary<string, object>>())
                    {
                        var version = new PackageVersion
                        {
                            Version = Str(raw2, "version_number"),
                            Description = Str(raw2, "description"),
                            Icon = Str(raw2, "icon"),
                            DownloadUrl = Str(raw2, "download_url"),
                            Downloads = (long)Num(raw2, "downloads"),
                            FileSize = (long)Num(raw2, "file_size")
                        };
                        if (raw2.TryGetValue("dependencies", out var dependencies) && dependencies is List<object> deps) version.Dependencies.AddRange(deps.OfType<string>());
                        package.Versions.Add(version);
                    }
                // Every package returned has a full name and at least one version.
                if (package.FullName.Length > 0 && package.Versions.Count > 0) packages.Add(package);
            }
            return packages;
        }

        public static List<Package> Filter(IEnumerable<Package> all, string query, string category, Sort sort)
        {
            // Deprecated, NSFW and desktop-tool packages never show, whatever the query, category
            // or sort.
            var shown = all.Where(p => !p.Deprecated && !p.Nsfw && !IsDesktopTool(p.FullName));
            // Category matching is exact and case-sensitive.
            if (!string.IsNullOrEmpty(category)) shown = shown.Where(p => p.Categories.Contains(category));
            if (!string.IsNullOrWhiteSpace(query))
            {
                // The query is trimmed, then matched case-insensitively as a substring of the
                // title, the owner or the description.
                var q = query.Trim();
                shown = shown.Where(p => p.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Owner.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Latest.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Pinned packages come first under every sort, because true sorts above false in
            // descending order. The chosen sort only ranks packages within the pinned group and
            // within the unpinned group.
            var ordered = shown.OrderByDescending(p => p.Pinned);
            // Rating ties fall back to downloads. Dates that failed to parse are
            // DateTime.MinValue, so those packages sink to the end of the Updated sort.
            IOrderedEnumerable<Package> ranked = sort switch
            {
                Sort.Downloads => ordered.ThenByDescending(p => p.Downloads),
                Sort.Rating => ordered.ThenByDescending(p => p.Rating).ThenByDescending(p => p.Downloads),
                Sort.Name => ordered.ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase),
                _ => ordered.ThenByDescending(p => p.Updated)
            };
            return ranked.ToList();
        }

        /// <summary>Categories present on this community, most used first - the list has no endpoint of its own.</summary>
        public static List<string> Categories(IEnumerable<Package> all) => all.Where(p => !p.Deprecated && !p.Nsfw)
            .SelectMany(p => p.Categories).GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).ToList();

        /// <summary>"Author-Name-1.2.0" → "Author-Name". A dependency with no version is already the package.</summary>
        public static string PackageOf(string dependency)
        {
            // Null or empty gives "", which matches no package.
            if (string.IsNullOrEmpty(dependency)) return "";
            var dash = dependency.LastIndexOf('-');
            // The last dash splits "Author-Name-1.2.0" before "1.2.0". A tail without a dot, as in
            // "Author-Name", has no version to cut. dash > 0 keeps a leading dash from leaving an
            // empty name.
            return dash > 0 && dependency.Substring(dash + 1).Contains('.') ? dependency.Substring(0, dash) : dependency;
        }

        /// <summary>What installing one package has to bring with it, dependencies first: everything they need, depth
        /// first and each thing at most once, with the loader and what is already installed left out.
        /// Dependencies this catalogue does not carry are added to <paramref name="missing"/>.</summary>
        public static List<Package> InstallOrder(Package package, IReadOnlyDictionary<string, Package> byName, Func<string, bool> installed, List<string> missing)
        {
            var order = new List<Package>();
            // Names compare case-insensitively here, as they do in IsLoader and IsDesktopTool.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Visit(Package p, bool root)
            {
                // Marking before recursing stops dependency cycles and keeps each package to one
                // visit.
                if (!seen.Add(p.FullName)) return;
                foreach (var dependency in p.Latest.Dependencies)
                {
                    var name = PackageOf(dependency);
                    // The loader and installed packages are skipped together with everything
                    // beneath them.
                    if (IsLoader(name) || installed(name)) continue;
                    // Only the package name is looked up. The version named in the dependency
                    // string is dropped.
                    if (byName.TryGetValue(name, out var workOn)) Visit(workOn, false);
                    else if (!missing.Contains(name)) missing.Add(name);
                }
                // Adding after the dependencies gives post-order, so each package follows
                // everything it needs. The root is kept even when it is already installed.
                if (root || !installed(p.FullName)) order.Add(p);
            }
            Visit(package, true);
            return order;
        }

        /// <summary>"2.10.0" is newer than "2.9.0", which plain string comparison gets wrong because it reads letter by
        /// letter. A lone number gets ".0" so it can be read as a version.</summary>
        public static bool IsNewer(string newer, string older)
        {
            // If either side is unreadable, including empty, the result is not newer. Version also
            // rejects suffixes such as "-beta" and more than four parts.
            if (!Version.TryParse(Pad(newer), out var a) || !Version.TryParse(Pad(older), out var b)) return false;
            return a > b;
        }

        /// <summary>
        /// Version needs at least two parts, so "2" becomes "2.0". Empty stays empty, so TryParse
        /// fails.
        /// </summary>
        private static string Pad(string v) => string.IsNullOrEmpty(v) ? "" : v.Count(c => c == '.') == 0 ? v + ".0" : v;

        static string Str(Dictionary<string, object> d, string key) => d.TryGetValue(key, out var v) && v is string s ? s : "";
        /// <summary>
        /// Only a boxed double is read. Any other number type or a missing key gives 0.
        /// </summary>
        static double Num(Dictionary<string, object> d, string key) => d.TryGetValue(key, out var v) && v is double n ? n : 0;
        static bool Bool(Dictionary<string, object> d, string key) => d.TryGetValue(key, out var v) && v is bool b && b;
        /// <summary>
        /// A date without a zone is taken as UTC and comes back as UTC. An unreadable one gives
        /// DateTime.MinValue.
        /// </summary>
        static DateTime Date(string text) => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;
    }
}
