using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Describe;

namespace DamageInsight.Mods {
    /// <summary>Turns Thunderstore's package list into something the tool can install from.
    /// It keeps what a browser needs (identity, versions, downloads, rating, dependencies)
    /// and nothing else.</summary>
    public static class ThunderstoreCatalog {
        /// <summary>
        /// Package list for a single game's community; Parse expects this endpoint's top-level JSON
        /// array.
        /// </summary>
        public const string ListUrl = "https://thunderstore.io/c/skul-the-hero-slayer/api/v1/package/";
        /// <summary>This tool's own package — the browser must not offer to install it
        /// into its own folder.</summary>
        public const string OwnPackage = "MideTro-SkulInsight_QoL";
        /// <summary>The mod loader itself, which is never installed as a dependency.</summary>
        public static bool IsLoader(string fullName) => fullName.StartsWith("BepInEx-BepInExPack",
            StringComparison.OrdinalIgnoreCase);
        /// <summary>Mod managers, not mods: a desktop tool has no place being installed
        /// from a game's overlay, so it is never offered.</summary>
        public static bool IsDesktopTool(string fullName) => fullName.Equals(
            "Kesomannen-GaleModManager", StringComparison.OrdinalIgnoreCase);

        /// <summary>Parses the list. Packages without a name or without any version are
        /// dropped.</summary>
        public static List<Package> Parse(string json) {
            var result = new List<Package>();
            // Anything other than a JSON array yields an empty list rather than an exception.
            if (!(GearDoc.ParseRaw(json) is List<object> raw)) return result;
            foreach (var entries in raw.OfType<Dictionary<string, object>>()) {
                var package = new Package {
                    FullName = Str(entries, "full_name"),
                    Owner = Str(entries, "owner"),
                    Name = Str(entries, "name"),
                    Url = Str(entries, "package_url"),
                    Rating = (int)Num(entries, "rating_score"),
                    Pinned = Bool(entries, "is_pinned"),
                    Deprecated = Bool(entries, "is_deprecated"),
                    Nsfw = Bool(entries, "has_nsfw_content"),
                    Updated = Date(Str(entries, "date_updated")),
                };
                if (entries.TryGetValue("categories", out var c) && c is List<object> cats)
                    package.Categories.AddRange(cats.OfType<string>());
                if (entries.TryGetValue("versions", out var v) && v is List<object> versions)
                    foreach (var entry in versions.OfType<Dictionary<string, object>>()) {
                        var version = new PackageVersion {
                            Version = Str(entry, "version_number"),
                            Description = Str(entry, "description"),
                            Icon = Str(entry, "icon"),
                            DownloadUrl = Str(entry, "download_url"),
                            Downloads = (long)Num(entry, "downloads"),
                            FileSize = (long)Num(entry, "file_size"),
                        };
                        if (entry.TryGetValue("dependencies", out var d)
                            && d is List<object> deps) version.Dependencies.AddRange(deps.OfType<string>());
                        package.Versions.Add(version);
                    }
                // An entry with no full name or no usable version is dropped, so every returned
                // package has at least one version.
                if (package.FullName.Length > 0 && package.Versions.Count > 0) result.Add(package);
            }
            return result;
        }

        public enum Sort { Updated, Downloads, Rating, Name }

        /// <summary>What the browser shows: no deprecated or NSFW packages, filtered and
        /// ordered. Pinned packages come first whatever the sort.</summary>
        public static List<Package> Filter(IEnumerable<Package> all, string query, string category, Sort sort) {
            // Deprecated, NSFW and desktop-tool packages are removed before any other filter, so
            // no query or category brings them back.
            IEnumerable<Package> candidates = all.Where(p => !p.Deprecated && !p.Nsfw && !IsDesktopTool(p.FullName));
            if (!string.IsNullOrEmpty(category))
                candidates = candidates.Where(p => p.Categories.Contains(category));
            if (!string.IsNullOrWhiteSpace(query)) {
                var q = query.Trim();
                // Searches the title, owner and the latest version's description,
                // case-insensitively; the query is trimmed first, so surrounding spaces never
                // prevent a match.
                candidates = candidates.Where(p => p.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Owner.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Latest.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Descending on a bool puts true first, and each ThenBy below sorts only within the
            // pinned and unpinned groups; LINQ ordering is stable, so full ties keep catalog
            // order.
            var ordered = candidates.OrderByDescending(p => p.Pinned);
            IOrderedEnumerable<Package> sorted = sort switch {
                Sort.Downloads => ordered.ThenByDescending(p => p.Downloads),
                Sort.Rating => ordered.ThenByDescending(p => p.Rating).ThenByDescending(p => p.Downloads),
                Sort.Name => ordered.ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase),
                _ => ordered.ThenByDescending(p => p.Updated),
            };
            return sorted.ToList();
        }

        /// <summary>Categories that exist among the packages, most populated first —
        /// so a browser's chip row starts with the ones worth filtering by.</summary>
        public static List<string> Categories(IEnumerable<Package> all) => all
            .Where(package => !package.Deprecated && !package.Nsfw)
            .SelectMany(package => package.Categories)
            .GroupBy(category => category)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).ToList();

        /// <summary>A dependency string's package part: "Author-Name-1.2.3" names
        /// Author-Name at 1.2.3. Only a suffix after the last dash that holds a dot is
        /// treated as a version; otherwise the string is returned whole.</summary>
        public static string PackageOf(string dependency) {
            if (string.IsNullOrEmpty(dependency)) return "";
            var dash = dependency.LastIndexOf('-');
            // "Author-Name-1.2.3" gives "Author-Name", while "Author-Name" is returned whole
            // because "Name" has no dot; a string with no dash, or only a leading one, is also
            // returned whole.
            return dash <= 0 || !dependency.Substring(dash + 1).Contains('.') ? dependency : dependency.Substring(0, dash);
        }

        /// <summary>Install order for a package and its dependency chain — dependencies
        /// first, each at most once. <paramref name="installed"/> says what's already in
        /// place (to skip), <paramref name="missing"/> collects dependency names the
        /// catalog has no entry for, by bare package name.</summary>
        public static List<Package> InstallOrder(Package package, IReadOnlyDictionary<string, Package> byName,
                                                 Func<string, bool> installed, List<string> missing) {
            var order = new List<Package>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Visit(Package p, bool root) {
                // Marking a package before visiting its dependencies stops a cycle from recursing
                // forever and keeps a shared dependency to one entry.
                if (!seen.Add(p.FullName)) return;
                foreach (var dep in p.Latest.Dependencies) {
                    var name = PackageOf(dep);
                    // An installed dependency is not descended into, so its own dependencies are
                    // not checked.
                    if (IsLoader(name) || installed(name)) continue;
                    if (byName.TryGetValue(name, out var d)) Visit(d, false);
                    else if (!missing.Contains(name)) missing.Add(name);
                }
                // Added after its dependencies, giving dependencies-first order; the root is
                // always included even if already installed.
                if (root || !installed(p.FullName)) order.Add(p);
            }
            Visit(package, true);
            return order;
        }

        /// <summary>Compares two versions; a bare number without any dot is padded
        /// with ".0" so that it parses.</summary>
        public static bool IsNewer(string newer, string older) {
            // Returns false if either side fails to parse, so a malformed version is never
            // reported as newer.
            bool a = Version.TryParse(Pad(newer), out var x), b = Version.TryParse(Pad(older), out var y);
            return a && b && x > y;
        }
        /// <summary>
        /// Version.TryParse needs at least two parts: "2" becomes "2.0" and so compares newer than
        /// "1.9"; "1.2" is left as it is.
        /// </summary>
        static string Pad(string v) => string.IsNullOrEmpty(v) ? "" : v.Count(c => c == '.') != 0 ? v : v + ".0";

        static string Str(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is string s ? s : "";
        static double Num(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is double n ? n : 0;
        static bool Bool(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v is bool b && b;
        /// <summary>
        /// Text without an offset is read as UTC and the result is UTC; unparsable text gives
        /// DateTime.MinValue.
        /// </summary>
        static DateTime Date(string text) => DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var d) ? d : DateTime.MinValue;
    }
}
