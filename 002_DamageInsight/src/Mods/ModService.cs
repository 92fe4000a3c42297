using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using DamageInsight.Daily;
using DamageInsight.Lang;
using DamageInsight.Tools;
using UnityEngine;
using UnityEngine.Networking;

namespace DamageInsight.Mods
{
    // The list of Thunderstore's Skul packages, the mods installed, and their icons. Installing,
    // updating and turning mods on or off is left to the mod manager.
    public sealed class ModService : MonoBehaviour
    {
        public static string Folder => Path.Combine(Paths.BepInExRootPath, "DamageInsight", "Mods");
        public static string Backup => Path.Combine(Folder, "Backup");
        private static string ListCache => Path.Combine(Folder, "packages.json");
        private static string IconCache => Path.Combine(Folder, "Icons");
        public const string SteamGameUrl = "steam://rungameid/1147560";

        public static ModService Instance { get; private set; }
        public static List<Package> Packages { get; private set; } = new List<Package>();
        public static Dictionary<string, Package> ByName { get; private set; } = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
        public static List<InstalledMod> Installed { get; private set; } = new List<InstalledMod>();
        public static string Status { get; private set; } = "";
        public static string Manager { get; private set; }

        // To redraw: a counter that goes up whenever something changed (a fetch, an icon, a rescan).
        public static int Version { get; private set; }
        public static bool Busy { get; private set; }
        public static bool ListLoading { get; private set; }
        public static DateTime ListFetched { get; private set; }
        /// <summary>
        /// Starting one full age in the past lets the first RefreshList go through: with
        /// unscaledTime near 0, 0 - (-1800) = 1800, which is not below ListMaxAge.
        /// </summary>
        private float _listAskedAt = -ListMaxAge;
        private const float ListMaxAge = 1800f;

        public static readonly bool CanChange = false;

        // Which mods Skul was started with. A restart is offered only for what needs one, and a
        // mod that changed back to what it was at the start needs none.
        private static readonly Dictionary<string, (bool Enabled, string Version)> AtStart = new Dictionary<string, (bool, string)>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ChangedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Icons: downloaded from Thunderstore once, and kept after that.
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> IconsAsked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<(string Name, string Url)> IconQueue = new Queue<(string, string)>();
        private int _iconsLoading;

        // What was installed when the game started.
        private void Awake()
        {
            Instance = this;
            Manager = ModFolders.ManagerOf(Paths.BepInExRootPath);
            Rescan();
            foreach (var mod in Installed)
                AtStart[mod.Id] = (mod.Enabled && !mod.Removed, mod.Version);
            LoadListCache();
        }

        private static void Changed() => Version++;

        // ---------- Skul's own mod ----------

        public static string SelfUpdated { get; private set; }
        public static bool SelfUpdating { get; private set; }

        public static string WhyNoSelfUpdate() => Loc.T("Thunderstore's Skul mods and yours. Install, update and turn mods on or off with your mod manager (r2modman, Gale).");

        public void UpdateSelfNow()
        {
            // nothing: the package update lives in the mods list, through the manager
        }

        // Whether a mod manager runs this game and its list sits next to BepInEx.
        public static bool ManagerListKept => Manager != null && R2modmanProfile.ListOf(Paths.BepInExRootPath) != null;

        // A change in the manager's list (version, switch, removal): a problem is logged, not
        // shown to the player.
        private static void Record(Func<string, string> change, string what)
        {
            // Record logs a warning only when Change reports a problem. "No list" and "nothing to
            // change" stay silent.
            if (R2modmanProfile.Change(Paths.BepInExRootPath, change, out var problem))
                Plugin.Log.LogInfo("Mods: " + Manager + "'s mod list updated (" + what + ")");
            else if (problem != null)
                Plugin.Log.LogWarning("Mods: " + Manager + "'s mod list not updated (" + what + "): " + problem);
        }

        // The installed mods, read again from the folder
        public static void Rescan()
        {
            // If the scan throws, the previous Installed list stays, but views are still told to
            // redraw.
            try { Installed = ModFolders.Scan(Paths.BepInExRootPath); }
            catch (Exception ex) { Plugin.Log.LogWarning("Mods: could not read BepInEx/plugins: " + ex.Message); }
            Changed();
        }

        // The plugins that are of a mod: loaded from its files
        public static List<PluginInfo> PluginsOf(InstalledMod mod)
        {
            var result = new List<PluginInfo>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var location = info.Location ?? "";
                // Loose mods match by the exact path of their DLLs. Folder mods match by prefix
                // with a trailing separator, so a folder "Foo" does not claim "FooBar".
                var ours = mod.Loose
                    ? mod.Dlls.Any(d => SamePath(d, location))
                    : location.StartsWith(mod.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                      || (mod.PatcherFolder.Length > 0 && location.StartsWith(mod.PatcherFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                if (ours) result.Add(info);
            }
            return result;
        }
        private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        public static bool IsThisMod(InstalledMod mod) => mod.Id.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase)
            || mod.Dlls.Any(d => Path.GetFileName(d).StartsWith("DamageInsight.dll", StringComparison.OrdinalIgnoreCase));

        // Whether the player needs to restart for this mod: it was turned on or off, or brought to
        // another version, since the game started
        public static bool NeedsRestart(InstalledMod mod)
        {
            // This mod is judged only by whether it updated itself, never by the start snapshot.
            if (IsThisMod(mod)) return SelfUpdated != null; // only after updating itself
            // A mod absent from the start snapshot is new this session and always needs a restart.
            if (!AtStart.TryGetValue(mod.Id, out var was)) return true; // installed since the start
            return was.Enabled != (mod.Enabled && !mod.Removed) || was.Version != mod.Version;
        }
        /// <summary>
        /// Also true when a mod present at the start is no longer installed at all.
        /// </summary>
        public static bool AnyRestartNeeded => Installed.Any(NeedsRestart) || AtStart.Keys.Any(id => Installed.All(m => !m.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));

        // Which package of the list each mod is, by its Thunderstore name
        public static Package PackageOf(InstalledMod mod) => ByName.TryGetValue(mod.Id, out var p) ? p : null;

        // ---------- installed / active / update ----------

        public static InstalledMod InstalledOf(Package package)
        {
            // Removed mods do not count as installed.
            var mod = Installed.FirstOrDefault(m => m.Id.Equals(package.FullName, StringComparison.OrdinalIgnoreCase) && !m.Removed);
            if (mod != null) return mod;
            // this mod may be installed under another name
            return package.FullName.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase)
                ? Installed.FirstOrDefault(IsThisMod)
                : null;
        }

        public static string InstalledVersion(Package package)
        {
            var mod = InstalledOf(package);
            if (mod == null) return null;
            if (mod.Version.Length > 0) return mod.Version;
            // Without a version in the mod's own data, the first matching plugin's metadata is
            // used; "" when there is none.
            return PluginsOf(mod).Select(p => p.Metadata.Version.ToString()).FirstOrDefault() ?? "";
        }

        public static bool UpdateAvailable(Package package)
        {
            if (package.FullName.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase))
                return SelfUpdated == null && ThunderstoreCatalog.IsNewer(package.Latest.Version, MyPluginInfo.PLUGIN_VERSION);
            var have = InstalledVersion(package);
            // An installed mod of unknown version ("") is never offered an update.
            return have != null && have.Length > 0 && ThunderstoreCatalog.IsNewer(package.Latest.Version, have);
        }

        public static void SetEnabled(InstalledMod mod, bool enabled)
        {
        }

        public static void Remove(InstalledMod mod)
        {
        }

        // ---------- the list ----------

        public void RefreshList(bool force = false)
        {
            if (ListLoading) return;
            // The throttle applies only when a list is already held, so an empty list is always
            // fetched again. Reopening within 30 minutes of the last request reuses what is there.
            if (!force && Time.unscaledTime - _listAskedAt < ListMaxAge && Packages.Count > 0) return; // it opens again fast
            _listAskedAt = Time.unscaledTime;
            StartCoroutine(LoadList());
        }

        private IEnumerator LoadList()
        {
            ListLoading = true;
            Changed();
            using (var www = UnityWebRequest.Get(ThunderstoreCatalog.ListUrl))
            {
                www.timeout = 20;
                www.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
                yield return www.SendWebRequest();
                // Cleared before the answer is read, so a failed or unreadable answer still lets
                // the next RefreshList start a new fetch.
                ListLoading = false;
                // TakeList must succeed before anything is cached. An answer that parses to no
                // packages is neither kept nor written over the cache.
                if (www.result == UnityWebRequest.Result.Success && TakeList(www.downloadHandler.text))
                {
                    ListFetched = DateTime.Now;
                    Status = "";
                    try // kept: next time there is something to show before the fetch finishes
                    {
                        Directory.CreateDirectory(Folder);
                        // Written without a BOM. LoadListCache reads it back as UTF-8.
                        File.WriteAllText(ListCache, www.downloadHandler.text, new UTF8Encoding(false));
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("Mods: the list was not cached: " + ex.Message); }
                    Plugin.Log.LogInfo("Mods: Thunderstore lists " + Packages.Count + " Skul packages");
                }
                else
                {
                    Status = Packages.Count > 0 ? Loc.T("Thunderstore didn't answer: this is the list from last time.") : Loc.T("Thunderstore didn't answer. Are you online?");
                    Plugin.Log.LogWarning("Mods: Thunderstore's list failed: " + www.error);
                }
                Changed();
            }
        }

        // The list already downloaded, kept from the last time: something to show before the
        // fetch has answered.
        private void LoadListCache()
        {
            try
            {
                if (File.Exists(ListCache))
                {
                    TakeList(File.ReadAllText(ListCache, Encoding.UTF8));
                    // The file's write time stands in for the fetch time. Both are local time,
                    // like DateTime.Now above.
                    ListFetched = File.GetLastWriteTime(ListCache);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Mods: the cached list is unreadable: " + ex.Message); }
        }

        // Reads a list and keeps it; an unreadable answer keeps what we have
        private static bool TakeList(string json)
        {
            try
            {
                var list = ThunderstoreCatalog.Parse(json);
                // An empty list is treated as unreadable, so the packages already held (from the
                // cache or an earlier fetch) stay.
                if (list.Count == 0) return false;
                Packages = list;
                // Duplicate full names, compared without case, keep only the first package of the
                // group.
                ByName = list.GroupBy(p => p.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Mods: Thunderstore's list is unreadable: " + ex.Message); return false; }
        }

        // ---------- icons ----------

        // The icon of a mod, from a local file or the cache, or else queued for download: null
        // until it is there.
        public static Sprite IconOf(string fullName, string url, string localFile = null)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            if (Icons.TryGetValue(fullName, out var sprite)) return sprite;

            // A name is tried only once per session. After a failed load or download it stays
            // marked, and this keeps returning null without queueing it again.
            if (!IconsAsked.Add(fullName)) return null; // already being tried
            // The cache file is named by the full name, the same key that LoadIcon writes under.
            var cached = Path.Combine(IconCache, fullName + ".png");
            // The local file comes before the download cache. A file that exists but does not
            // decode falls through to the next one.
            foreach (var file in new[] { localFile, cached })
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) continue;
                var loaded = LoadIcon(fullName, File.ReadAllBytes(file));
                if (loaded != null) return loaded;
            }
            // Downloads need the component for their coroutines. Without Instance the name is
            // marked but never queued.
            if (!string.IsNullOrEmpty(url) && Instance != null)
                IconQueue.Enqueue((fullName, url));
            return null;
        }

        private void Update()
        {
            // At most 4 downloads run at once. The rest wait in the queue for later frames.
            while (IconQueue.Count > 0 && _iconsLoading < 4)
            {
                var next = IconQueue.Dequeue();
                StartCoroutine(LoadIcon(next.Name, next.Url));
            }
        }

        private IEnumerator LoadIcon(string id, string url)
        {
            _iconsLoading++;
            using (var www = UnityWebRequest.Get(url))
            {
                www.timeout = 20;
                yield return www.SendWebRequest();
                // Decremented as soon as the request ends, success or not, so a failure never
                // blocks a download slot.
                _iconsLoading--;
                if (www.result != UnityWebRequest.Result.Success) yield break;
                var png = www.downloadHandler.data;
                var sprite = LoadIcon(id, png);
                if (sprite == null) yield break;
                try
                {
                    Directory.CreateDirectory(IconCache);
                    // Only bytes that decoded into a sprite are cached, so a bad answer is never
                    // read back from disk.
                    File.WriteAllBytes(Path.Combine(IconCache, id + ".png"), png);
                }
                catch (Exception) { /* the icon is shown anyway */ }
                Changed();
            }
        }

        private static Sprite LoadIcon(string id, byte[] png)
        {
            // The 2x2 size is only a placeholder. LoadImage resizes the texture to the image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(png)) return null;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The rect covers the whole image, with a centred pivot and 100 pixels per unit.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            // The sprite is stored under the id whether it came from disk or the network, so
            // IconOf finds it next time.
            Icons[id] = sprite;
            return sprite;
        }

        // ---------- what to install, in what order ----------

        // The packages to install for a mod: it, and the dependencies that are not installed;
        // what cannot be resolved goes to `missing`.
        public static List<Package> InstallOrder(Package package, List<string> missing) =>
            ThunderstoreCatalog.InstallOrder(package, ByName,
                name => Installed.Any(m => m.Id.Equals(name, StringComparison.OrdinalIgnoreCase) && !m.Removed),
                missing);

        // Installing is left to the mod manager.
        public void Install(Package package) { }

        // No restart from the daily run's slot.
        public static string CannotRestart() => DailyRun.InDailySlot
            ? Loc.T("You are in the daily run's slot: go back to your game first (Codex, Daily, Back to my game).")
            : null;

        public static bool Restart()
        {
            return false;
        }

        // ---------- the folders, to show someone ----------

        public static void OpenPluginsFolder()
        {
            var folder = ModFolders.Plugins(Paths.BepInExRootPath);
            Directory.CreateDirectory(folder);
            Application.OpenURL(PlatformPaths.FolderUrl(folder, PlatformPaths.IsWindows));
        }
    }

    // The mod manager's list (`mods.yml`, next to the BepInEx folder), read and changed one
    // entry at a time.
    public static class R2modmanProfile
    {
        public static string ListOf(string bepinex)
        {
            try
            {
                // Trimming first makes GetDirectoryName return the folder above BepInEx. For
                // example, "C:\Game\BepInEx\" becomes "C:\Game\BepInEx", which gives "C:\Game" and
                // so "C:\Game\mods.yml".
                var game = Path.GetDirectoryName(Path.GetFullPath(bepinex).TrimEnd(Path.DirectorySeparatorChar, '/'));
                var list = game == null ? null : Path.Combine(game, "mods.yml");
                return list != null && File.Exists(list) ? list : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Splitting on "\n" after turning "\r\n" into "\n" gives one entry per line for either
        /// line ending.
        /// </summary>
        private static List<string> Lines(string yaml) => (yaml ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        /// <summary>
        /// The original's line ending is restored: CRLF only if the text had at least one "\r\n".
        /// </summary>
        private static string Text(List<string> lines, string original) => string.Join(original?.Contains("\r\n") == true ? "\r\n" : "\n", lines);

        // Where an entry starts and ends: from its `- ` to the next one
        private static (int From, int To) Entry(List<string> lines, string name)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                // Entries start at lines beginning "- " at column 0. Lines before the first entry
                // belong to none.
                if (!lines[i].StartsWith("- ", StringComparison.Ordinal)) continue;
                var end = i + 1;
                while (end < lines.Count && !lines[end].StartsWith("- ", StringComparison.Ordinal)) end++;
                for (var j = i; j < end; j++)
                    if (lines[j].TrimStart('-', ' ').Equals("name: " + name, StringComparison.OrdinalIgnoreCase))
                        return (i, end);
                // Jumps to the line before the next "- ", so the loop's i++ lands on the next
                // entry.
                i = end - 1;
            }
            return (-1, -1);
        }

        public static bool Has(string yaml, string name) => Entry(Lines(yaml), name).From >= 0;

        // The new version of a mod: the `versionNumber` block of its entry. null when the entry
        // is not there, or its shape unknown.
        public static string SetVersion(string yaml, string name, string version)
        {
            var parts = Parts(version);
            var lines = Lines(yaml);
            var (from, to) = Entry(lines, name);
            // A version that is not exactly three plain numbers, or a name not in the list,
            // changes nothing.
            if (from < 0 || parts == null) return null;

            var changed = false;
            for (var i = from; i < to; i++)
            {
                if (lines[i].Trim() != "versionNumber:") continue;
                var keys = new[] { "major", "minor", "patch" };
                // The three lines right after "versionNumber:" must be major, minor and patch, in
                // that order. Any other shape returns null, so lines already rewritten are
                // discarded with the copy.
                for (var k = 0; k < 3 && i + 1 + k < to; k++)
                {
                    var line = lines[i + 1 + k];
                    // Keeps each line's own indentation.
                    var pad = line.Substring(0, line.Length - line.TrimStart().Length);
                    if (!line.TrimStart().StartsWith(keys[k] + ":", StringComparison.Ordinal)) return null;
                    lines[i + 1 + k] = pad + keys[k] + ": " + parts[k].ToString(System.Globalization.CultureInfo.InvariantCulture);
                    changed = true;
                }
                // Only the first versionNumber block of the entry is touched.
                break;
            }
            // null also when the entry has no versionNumber block. Change treats null as "nothing
            // to change".
            return changed ? Text(lines, yaml) : null;
        }

        public static string SetEnabled(string yaml, string name, bool enabled)
        {
            var lines = Lines(yaml);
            var (from, to) = Entry(lines, name);
            if (from < 0) return null;
            for (var i = from; i < to; i++)
            {
                // Only the first "enabled:" line in the entry is rewritten. An entry without one
                // gives null.
                if (!lines[i].TrimStart().StartsWith("enabled:", StringComparison.Ordinal)) continue;
                var pad = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length);
                lines[i] = pad + "enabled: " + (enabled ? "true" : "false");
                return Text(lines, yaml);
            }
            return null;
        }

        public static string Remove(string yaml, string name)
        {
            var lines = Lines(yaml);
            var (from, to) = Entry(lines, name);
            if (from < 0) return null;
            lines.RemoveRange(from, to - from);
            // Removing the last entry leaves "[]", so the file is still an empty YAML list rather
            // than blank.
            if (lines.All(l => l.Trim().Length == 0)) return "[]\n";
            return Text(lines, yaml);
        }

        // An entry with the fields a manager writes for a managed package, replacing any entry
        // of the same name.
        public static string Add(string yaml, Package package, long installedAtMs)
        {
            // An unparseable version is written as 0.0.0, so an entry is still added.
            var parts = Parts(package.Latest.Version) ?? new[] { 0, 0, 0 };
            // Remove returns null when there is no entry of that name; the text is then used as it
            // is.
            var lines = Lines(Remove(yaml, package.FullName) ?? yaml);
            // an empty list (`[]`) starts over
            if (lines.All(l => l.Trim().Length == 0 || l.Trim() == "[]")) lines = new List<string>();
            // no blank lines between one entry and the next
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);

            var latest = package.Latest;
            lines.Add("- manifestVersion: 1");
            lines.Add("  name: " + package.FullName);
            lines.Add("  authorName: " + package.Owner);
            lines.Add("  websiteUrl: " + Quote(package.Url));
            lines.Add("  displayName: " + Quote(package.Name));
            lines.Add("  description: " + Quote(latest.Description));
            lines.Add("  gameVersion: '0'");
            lines.Add("  networkMode: both");
            lines.Add("  packageType: other");
            lines.Add("  installMode: managed");
            lines.Add("  installedAtTime: " + installedAtMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("  loaders: []");
            if (latest.Dependencies.Count == 0)
                lines.Add("  dependencies: []");
            else
            {
                lines.Add("  dependencies:");
                // Each dependency is written as its own item under the key, one indent deeper.
                lines.AddRange(latest.Dependencies.Select(d => "    - " + d));
            }
            lines.Add("  incompatibilities: []");
            lines.Add("  optionalDependencies: []");
            lines.Add("  versionNumber:");
            lines.Add("    major: " + parts[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("    minor: " + parts[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("    patch: " + parts[2].ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("  enabled: true");
            lines.Add("  onlineSource: true");
            lines.Add("  trustedPackage: false");
            lines.Add("");
            return Text(lines, yaml);
        }

        /// <summary>
        /// YAML single quotes: a quote inside is doubled ("it's" becomes 'it''s'). Line breaks
        /// become spaces so the value stays on one line.
        /// </summary>
        private static string Quote(string text) => "'" + (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("'", "''") + "'";

        private static int[] Parts(string version)
        {
            var p = (version ?? "").Split('.');
            if (p.Length != 3) return null;
            var result = new int[3];
            for (var i = 0; i < 3; i++)
                if (!int.TryParse(p[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result[i]))
                    return null;
            return result;
        }

        // Applies a change to the list: written to a temporary file first, then copied over.
        // False when there is no list, nothing to change, or the write failed (then `problem`).
        public static bool Change(string bepinex, Func<string, string> change, out string problem)
        {
            problem = null;
            var file = ListOf(bepinex);
            // No list next to the game folder: false with problem left null, so Record logs
            // nothing.
            if (file == null) return false;
            try
            {
                var old = File.ReadAllText(file, Encoding.UTF8);
                var now = change(old);
                // A change that returns null or the same text writes nothing and reports no
                // problem.
                if (now == null || now == old) return false;
                // The new text is written in full beside the list before the list itself is
                // replaced. A write that fails leaves the list as it was.
                var temp = file + ".skulinsight";
                File.WriteAllText(temp, now, new UTF8Encoding(false));
                // Overwrites the list in place. Any exception here or at the delete becomes
                // `problem` and the result is false.
                File.Copy(temp, file, true);
                File.Delete(temp);
                return true;
            }
            catch (Exception ex) { problem = ex.Message; return false; }
        }
    }

    // One package of Thunderstore's list: its versions, the newest first.
    public sealed class Package
    {
        public string FullName = "";
        public string Owner = "";
        public string Name = "";
        public string Url = "";
        public DateTime Updated;
        public int Rating;
        public bool Pinned;          // pinned by Thunderstore
        public bool Deprecated;      // withdrawn by its author
        public bool Nsfw;
        public readonly List<string> Categories = new List<string>();
        public readonly List<PackageVersion> Versions = new List<PackageVersion>();
        public string Title => Name.Replace('_', ' ');
        public PackageVersion Latest => Versions.Count > 0 ? Versions[0] : new PackageVersion();
        public long Downloads => Versions.Sum(v => v.Downloads);
    }

    public sealed class PackageVersion
    {
        public string Version = "";
        public string Description = "";
        public string Icon = "";
        public string DownloadUrl = "";
        public long Downloads;
        public long FileSize;
        public readonly List<string> Dependencies = new List<string>();
    }
}
