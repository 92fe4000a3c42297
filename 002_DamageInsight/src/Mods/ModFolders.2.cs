/*
 * Manages mod folders under a BepInEx root. Scan builds one InstalledMod per id from plugins/
 * subfolders, loose DLLs and patchers/ subfolders, and merges entries whose ids match
 * case-insensitively. Install first retires plugins/<id> and patchers/<id> to the backup folder,
 * then routes each zip entry into plugins, patchers or config. SetEnabled adds or strips the .old
 * suffix, and Remove moves a mod into the backup folder. When a folder is locked, its DLLs are
 * renamed instead, and Remove leaves a marker file that CleanUp acts on at the next start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DamageInsight.Describe;

namespace DamageInsight.Mods
{
    // Puts a Thunderstore package in place, and clears out a mod that was removed.
    public static class ModFolders
    {
        /// <summary>
        /// Suffix that disables a DLL. IsDll still counts "x.dll.old", so a disabled mod keeps
        /// showing in Scan.
        /// </summary>
        public const string Disabled = ".old";
        public const string Replaced = ".replaced";
        /// <summary>
        /// Marker file name. Its presence makes Scan set Removed and makes CleanUp move the folder
        /// out.
        /// </summary>
        public const string RemovedMark = ".skulinsight-removed";

        /// <summary>
        /// Root-level package files are kept directly in plugins/&lt;id&gt;, which is where Scan
        /// reads manifest.json.
        /// </summary>
        private static readonly string[] PackageFiles = { "manifest.json", "icon.png", "README.md", "CHANGELOG.md" };

        public static string Plugins(string bepinex) { return Path.Combine(bepinex, "plugins"); }
        public static string Patchers(string bepinex) { return Path.Combine(bepinex, "patchers"); }

        // What is installed, folders first, then any DLL sitting straight in plugins/.
        public static List<InstalledMod> Scan(string bepinex)
        {
            // Keyed case-insensitively: one .dll next to its own .old is the same mod twice.
            var found = new Dictionary<string, InstalledMod>(StringComparer.OrdinalIgnoreCase);

            var plugins = Plugins(bepinex);
            var patchers = Patchers(bepinex);

            // Folders are scanned before loose files. A loose DLL whose name matches a folder,
            // such as plugins/Foo/ and plugins/Foo.dll, joins that folder's mod instead of making
            // a second entry.
            if (Directory.Exists(plugins))
            {
                foreach (var folder in Directory.GetDirectories(plugins))
                {
                    var mod = new InstalledMod { Id = Path.GetFileName(folder), Folder = folder };
                    mod.Removed = File.Exists(Path.Combine(folder, RemovedMark));
                    mod.Dlls.AddRange(DllsIn(folder));
                    ReadManifest(mod, Path.Combine(folder, "manifest.json"));
                    found[mod.Id] = mod;
                }

                foreach (var file in Directory.GetFiles(plugins))
                {
                    if (!IsDll(file)) continue;
                    var id = DllName(file);
                    // "Foo.dll" and "Foo.dll.old" both map to id "Foo" through DllName, so an
                    // enabled and a disabled copy merge into one mod.
                    if (!found.TryGetValue(id, out var mod)) found[id] = mod = new InstalledMod { Id = id };
                    mod.Dlls.Add(file);
                }
            }

            if (Directory.Exists(patchers))
            {
                foreach (var folder in Directory.GetDirectories(patchers))
                {
                    var id = Path.GetFileName(folder);
                    // A mod found only under patchers/ gets Folder "", which Remove's Length > 0
                    // filter then skips.
                    if (!found.TryGetValue(id, out var mod)) found[id] = mod = new InstalledMod { Id = id, Folder = "" };
                    mod.PatcherFolder = folder;
                    mod.Dlls.AddRange(DllsIn(folder));
                    // The plugins manifest wins. The patchers copy is read only while Name is
                    // still empty.
                    if (mod.Name.Length == 0) ReadManifest(mod, Path.Combine(folder, "manifest.json"));
                }
            }

            // Results are sorted by Title, so dictionary order never reaches the caller.
            return found.Values.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<string> DllsIn(string folder)
        {
            // The search recurses, so DLLs in nested subfolders belong to the mod too.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(IsDll);
        }

        private static bool IsDll(string file)
        {
            return file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".dll.old", StringComparison.OrdinalIgnoreCase);
        }

        private static string DllName(string file)
        {
            var n = Path.GetFileName(file);
            // IsDll guarantees ".dll" appears in the name. The first occurrence is used, so
            // "Foo.dll.old" gives "Foo".
            var at = n.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
            return n.Substring(0, at);
        }

        // A package's manifest.json.
        private static void ReadManifest(InstalledMod mod, string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                // Any leading byte-order-mark character is trimmed before parsing.
                var doc = GearDoc.ParseNode(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'));
                // Missing keys become "". This keeps Name empty so the patchers manifest can still
                // fill it.
                mod.Name = doc.Str("name") ?? "";
                mod.Version = doc.Str("version_number") ?? "";
                mod.Description = doc.Str("description") ?? "";
                mod.Website = doc.Str("website_url") ?? "";
            }
            catch (Exception) { /* a package without one just shows without its details */ }
        }

        // Installing puts plugins in plugins/<id> and patchers in patchers/<id>.  Settings go to config/
        // (a file already there is left alone - a re-install must not take away what someone set);
        // BepInEx's own core files are left out.  Whatever was installed before is retired first.
        public static List<string> Install(string bepinex, string id, IEnumerable<ZipReader.Entry> entries, string backup)
        {
            var left = new List<string>();
            // The id is checked before any path is built from it, since it is joined into both the
            // plugins and patchers paths.
            if (!SafeName(id)) throw new ArgumentException("not a package name: " + id);

            var folder = Path.Combine(Plugins(bepinex), id);
            var patcherFolder = Path.Combine(Patchers(bepinex), id);

            // Both old folders are cleared before writing, so no file from the previous version
            // sits alongside the new one.
            Retire(folder, backup, id);
            Retire(patcherFolder, backup, id);

            Directory.CreateDirectory(folder);

            foreach (var e in entries)
            {
                if (e.IsFolder) continue;

                // Both separator kinds are split and empty pieces dropped, so "a//b/" becomes [a,
                // b].
                var parts = e.Path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Rejects "..", "." and colon-bearing pieces, so Path.Combine cannot leave the
                // target tree. An entry made only of separators yields zero parts and is reported
                // too.
                if (parts.Count == 0 || parts.Any(p => p == ".." || p == "." || p.Contains(':')))
                {
                    left.Add("left out (unsafe path): " + e.Path);
                    continue;
                }
                // A leading "BepInEx/" is dropped, so "BepInEx/plugins/x.dll" routes like
                // "plugins/x.dll". A lone file named BepInEx is kept as is.
                if (parts.Count > 1 && parts[0].Equals("BepInEx", StringComparison.OrdinalIgnoreCase))
                    parts.RemoveAt(0);

                var top = parts[0].ToLowerInvariant();
                string target;

                // Routing examples: "manifest.json" goes to plugins/<id>/manifest.json,
                // "plugins/a/b.dll" to plugins/<id>/a/b.dll, and "patchers/p.dll" to
                // patchers/<id>/p.dll. "core/..." is skipped, and "foo/bar.dll" falls through to
                // plugins/<id>/foo/bar.dll.
                if (parts.Count == 1 && PackageFiles.Any(f => f.Equals(parts[0], StringComparison.OrdinalIgnoreCase)))
                    target = Path.Combine(folder, parts[0]);
                else if (parts.Count > 1 && top == "plugins")
                    target = Path.Combine(folder, Join(parts.Skip(1)));
                else if (parts.Count > 1 && top == "patchers")
                    target = Path.Combine(patcherFolder, Join(parts.Skip(1)));
                else if (parts.Count > 1 && top == "config")
                {
                    // config/ is shared by every mod, so this path is not under the package id.
                    target = Path.Combine(bepinex, "config", Join(parts.Skip(1)));
                    if (File.Exists(target)) { left.Add("kept your settings: " + Join(parts.Skip(1))); continue; }
                }
                else if (parts.Count > 1 && top == "core")
                {
                    left.Add("left out (BepInEx's own files): " + e.Path);
                    continue;
                }
                else
                    target = Path.Combine(folder, Join(parts));

                // Intermediate folders are created as needed. WriteAllBytes overwrites a file
                // already at the target.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, e.Data);
            }

            // patchers/<id> is removed when nothing was left in it, so a plugin-only package
            // leaves no empty patcher folder.
            if (Directory.Exists(patcherFolder) && !Directory.EnumerateFileSystemEntries(patcherFolder).Any())
                Directory.Delete(patcherFolder);
            // Holds one note per skipped entry. An empty list means every file was written.
            return left;
        }

        private static string Join(IEnumerable<string> parts) { return string.Join(Path.DirectorySeparatorChar.ToString(), parts); }

        // A package name is not a relative path, and the backup folder must not become the way out.
        public static bool SafeName(string id)
        {
            // "Foo-Bar_1.2" passes; "", "a/b" and "a..b" fail. Dots are allowed, but never two in
            // a row.
            return !string.IsNullOrEmpty(id)
                && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
                && !id.Contains("..");
        }

        // The old package goes to the backup folder.  A DLL being in use can't be moved, so it is
        // renamed to .replaced and the rest of the folder is deleted.
        private static void Retire(string folder, string backup, string id)
        {
            // On a first install there is nothing to retire.
            if (!Directory.Exists(folder)) return;
            try
            {
                Directory.CreateDirectory(backup);
                // The backup name is built from the id and the parent folder name, such as
                // "Foo.plugins.<timestamp>", which keeps plugin and patcher backups of one id
                // apart.
                Directory.Move(folder, Path.Combine(backup, BackupName(id, Path.GetFileName(Path.GetDirectoryName(folder)))));
                return;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* retire what can be retired */ }

            // Fallback when the whole folder could not be moved. Each DLL is renamed aside so a
            // new copy can take its original name, other files are deleted where possible, earlier
            // .replaced files are kept, and the folder itself stays.
            foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) File.Move(f, UniqueName(f + Replaced));
                else if (!f.EndsWith(Replaced, StringComparison.OrdinalIgnoreCase)) TryDelete(f);
            }
        }

        private static string BackupName(string id, string kind)
        {
            // Timestamp to the second, formatted with the invariant culture so the name does not
            // depend on locale.
            return id + "." + kind + "." + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        // Numbered off, never overwritten.
        private static string UniqueName(string path)
        {
            // For example, if "a.dll.replaced" exists, the result is "a.dll.replaced2", then
            // "a.dll.replaced3". The number is appended after the whole path.
            var target = path;
            var n = 2;
            while (File.Exists(target)) { target = path + n.ToString(CultureInfo.InvariantCulture); n++; }
            return target;
        }

        /// <summary>
        /// Each DLL already in the wanted state is skipped. mod.Dlls is updated in place, so later
        /// calls see the current paths.
        /// </summary>
        public static void SetEnabled(InstalledMod mod, bool enabled)
        {
            for (var i = 0; i < mod.Dlls.Count; i++)
            {
                var path = mod.Dlls[i];
                if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == enabled) continue;

                // Enabling "x.dll.old" cuts the last four characters to give "x.dll"; disabling
                // "x.dll" gives "x.dll.old".
                var target = enabled ? path.Substring(0, path.Length - Disabled.Length) : path + Disabled;
                // An existing file at the target is deleted first, because File.Move throws when
                // the destination exists.
                if (File.Exists(target)) File.Delete(target);
                File.Move(path, target);
                mod.Dlls[i] = target;
            }
        }

        // Removed means moved to the backup folder, not deleted.  A folder that cannot be moved has its
        // DLLs renamed away and is marked, so the next start's CleanUp moves it.
        public static void Remove(InstalledMod mod, string backup)
        {
            Directory.CreateDirectory(backup);

            if (mod.Loose)
            {
                foreach (var file in mod.Dlls)
                    MoveOrMark(file, Path.Combine(backup, BackupName(mod.Id, "plugins") + "_" + Path.GetFileName(file)));
                return;
            }

            // Empty or vanished paths are filtered out, so a mod with only one of the two folders
            // is handled.
            foreach (var folder in new[] { mod.Folder, mod.PatcherFolder }.Where(f => f.Length > 0 && Directory.Exists(f)))
            {
                try
                {
                    Directory.Move(folder, Path.Combine(backup, BackupName(mod.Id, Path.GetFileName(Path.GetDirectoryName(folder)))));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A locked folder has its DLLs renamed to .old, so Scan shows them as disabled
                    // until CleanUp moves the folder.
                    foreach (var f in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                        File.Move(f, UniqueName(f + Disabled));
                    File.WriteAllText(Path.Combine(folder, RemovedMark), "removed by SkulInsight QoL; moved to the backup at the next start\n");
                    mod.Removed = true;
                }
            }
        }

        private static void MoveOrMark(string file, string target)
        {
            try { File.Move(file, target); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A file that is not a DLL and cannot be moved is left where it is.
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) File.Move(file, UniqueName(file + Replaced));
            }
        }

        // Start-up housework: move out whatever a Remove could not finish when the game was still running.
        public static int CleanUp(string bepinex, string backup)
        {
            var did = 0;
            foreach (var root in new[] { Plugins(bepinex), Patchers(bepinex) }.Where(Directory.Exists))
            {
                // Each marked folder is tried on its own, and one still locked stays for a later
                // start.
                foreach (var folder in Directory.GetDirectories(root).Where(f => File.Exists(Path.Combine(f, RemovedMark))))
                {
                    try
                    {
                        Directory.CreateDirectory(backup);
                        // The kind is "plugins" or "patchers" from the root, matching the names
                        // Retire and Remove use.
                        Directory.Move(folder, Path.Combine(backup, BackupName(Path.GetFileName(folder), Path.GetFileName(root))));
                        did++;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }

                // The pattern also matches numbered names like "a.dll.replaced2". A file still
                // locked fails to delete and is tried again next start.
                foreach (var f in Directory.GetFiles(root, "*" + Replaced + "*", SearchOption.AllDirectories))
                    if (TryDelete(f)) did++;
            }
            // Counts moved folders plus deleted files. Zero means nothing was pending.
            return did;
        }

        private static bool TryDelete(string file)
        {
            // Any failure, including a missing or locked file, returns false instead of throwing.
            try { File.Delete(file); return true; } catch (Exception) { return false; }
        }

        // The manager a profile belongs to, read from its BepInEx path.
        public static string ManagerOf(string bepinex)
        {
            // Backslashes are normalised so a Windows path still matches "/profiles/".
            var p = (bepinex ?? "").Replace('\\', '/');
            // Null means the path is not inside a profiles folder, so no manager owns it.
            if (p.IndexOf("/profiles/", StringComparison.OrdinalIgnoreCase) < 0) return null;
            if (p.IndexOf("r2modmanPlus-local", StringComparison.OrdinalIgnoreCase) >= 0) return "r2modman";
            if (p.IndexOf("Thunderstore Mod Manager", StringComparison.OrdinalIgnoreCase) >= 0) return "Thunderstore Mod Manager";
            // The checks run in order, and this last one matches a short substring anywhere in the
            // path. A profiles path matching none of them gets the generic label.
            if (p.IndexOf("gale", StringComparison.OrdinalIgnoreCase) >= 0) return "Gale";
            return "a mod manager";
        }
    }
}
