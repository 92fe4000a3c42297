/*
 * Finds, installs, enables, disables and removes BepInEx mods under the plugins and patchers
 * folders. Scan builds InstalledMod records from folders and loose dlls, and the other operations
 * rename or move the files those records list. Install, Remove and CleanUp share a backup folder
 * and a suffix protocol. Files that cannot be moved while the game holds them get the .replaced
 * suffix or a removal marker, and a later CleanUp call deletes them or moves them to the backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Describe;

namespace DamageInsight.Mods
{
    public static class ModFolders
    {
        public const string Disabled = ".old";
        public const string Replaced = ".replaced";
        public const string RemovedMark = ".skulinsight-removed";
        public const string OwnDll = "DamageInsight.dll";
        public const string OwnPreloaderDll = "DamageInsight.Preloader.dll";

        /// <summary>
        /// Package files named here are written straight into the mod's plugin folder when they sit
        /// at the top of the archive.
        /// </summary>
        private static readonly string[] PackageFiles = { "manifest.json", "icon.png", "README.md", "CHANGELOG.md" };

        public static string Plugins(string bepinex) => Path.Combine(bepinex, "plugins");

        public static string Patchers(string bepinex) => Path.Combine(bepinex, "patchers");

        public static List<InstalledMod> Scan(string bepinex)
        {
            // Ids are matched without regard to case, so a loose Foo.dll joins a folder named foo.
            var mods = new Dictionary<string, InstalledMod>(StringComparer.OrdinalIgnoreCase);
            string plugins = Plugins(bepinex);
            string patchers = Patchers(bepinex);

            if (Directory.Exists(plugins))
            {
                // Folders are scanned first, so the loose-dll and patcher passes below can join
                // their files to a folder's record by id.
                foreach (string folder in Directory.GetDirectories(plugins))
                {
                    var mod = new InstalledMod { Id = Path.GetFileName(folder), Folder = folder };
                    mod.Removed = File.Exists(Path.Combine(folder, RemovedMark));
                    mod.Dlls.AddRange(DllsIn(folder));
                    ReadManifest(mod, Path.Combine(folder, "manifest.json"));
                    mods[mod.Id] = mod;
                }
                foreach (string file in Directory.GetFiles(plugins))
                {
                    if (!IsDll(file))
                        continue;
                    // Foo.dll and Foo.dll.old both give the id Foo, so a disabled loose dll still
                    // joins the same record.
                    string id = DllName(file);
                    if (!mods.TryGetValue(id, out InstalledMod mod))
                        mods[id] = mod = new InstalledMod { Id = id };
                    mod.Dlls.Add(file);
                }
            }

            if (Directory.Exists(patchers))
            {
                foreach (string folder in Directory.GetDirectories(patchers))
                {
                    string id = Path.GetFileName(folder);
                    // A patcher folder with the same name as a plugin folder joins that mod.
                    // Otherwise it becomes a record of its own with an empty Folder.
                    if (!mods.TryGetValue(id, out InstalledMod mod))
                        mods[id] = mod = new InstalledMod { Id = id, Folder = "" };
                    mod.PatcherFolder = folder;
                    mod.Dlls.AddRange(DllsIn(folder));
                    // The plugin folder's manifest wins, and the patcher manifest is read only
                    // when no name was found.
                    if (mod.Name.Length == 0)
                        ReadManifest(mod, Path.Combine(folder, "manifest.json"));
                }
            }

            FoldOwnPreloader(mods);
            // Records are sorted by their display title, so the order follows manifest names
            // rather than folder names.
            return mods.Values.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Our own preloader lives in a patchers folder of its own; it is shown
        // as part of this mod rather than as a separate one.
        private static void FoldOwnPreloader(Dictionary<string, InstalledMod> mods)
        {
            // The record that holds this plugin's own dll is taken to be this mod. If none is
            // found, nothing is merged.
            InstalledMod own = mods.Values.FirstOrDefault(m =>
                m.Dlls.Any(d => Path.GetFileName(d).StartsWith(OwnDll, StringComparison.OrdinalIgnoreCase)));
            if (own == null)
                return;

            // Only patcher-only records whose every dll is this plugin's preloader are merged, so
            // a patcher folder holding any other dll is left as its own mod.
            List<InstalledMod> preloaders = mods.Values.Where(m =>
                m != own && m.Folder.Length == 0 && m.PatcherFolder.Length > 0 && m.HasDlls
                && m.Dlls.All(d => Path.GetFileName(d).StartsWith(OwnPreloaderDll, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (InstalledMod preloader in preloaders)
            {
                // The first preloader folder found is kept as this mod's patcher folder. The dlls
                // of every merged record are still added.
                if (own.PatcherFolder.Length == 0)
                    own.PatcherFolder = preloader.PatcherFolder;
                own.Dlls.AddRange(preloader.Dlls);
                mods.Remove(preloader.Id);
            }
        }

        private static IEnumerable<string> DllsIn(string folder)
        {
            // Searches subfolders as well, and keeps disabled .dll.old files so they can be
            // enabled again.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(IsDll);
        }

        private static bool IsDll(string file)
        {
            return file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".dll.old", StringComparison.OrdinalIgnoreCase);
        }

        private static string DllName(string file)
        {
            string name = Path.GetFileName(file);
            // Cuts at the first ".dll", so "A.dll.old" gives "A". IsDll has already ensured that
            // the text is present.
            return name.Substring(0, name.IndexOf(".dll", StringComparison.OrdinalIgnoreCase));
        }

        private static void ReadManifest(InstalledMod mod, string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;
                // A leading byte order mark is trimmed before parsing. Any parse or read failure
                // is swallowed below, so the mod keeps whatever fields were set before.
                Node manifest = GearDoc.ParseNode(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'));
                mod.Name = manifest.Str("name") ?? "";
                mod.Version = manifest.Str("version_number") ?? "";
                mod.Description = manifest.Str("description") ?? "";
                mod.Website = manifest.Str("website_url") ?? "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces any existing copy of package id with the given archive entries and returns
        /// notes on entries it skipped or kept. Existing plugin and patcher folders are retired to
        /// the backup first, and each entry is then routed by its top folder.
        /// </summary>
        public static List<string> Install(string bepinex, string id, IEnumerable<ZipReader.Entry> entries, string backup)
        {
            var notes = new List<string>();
            // The id becomes a folder name under plugins and patchers, so it is checked before any
            // path is built from it.
            if (!SafeName(id))
                throw new ArgumentException("not a package name: " + id);

            string pluginFolder = Path.Combine(Plugins(bepinex), id);
            string patcherFolder = Path.Combine(Patchers(bepinex), id);
            Retire(pluginFolder, backup, id);
            Retire(patcherFolder, backup, id);
            Directory.CreateDirectory(pluginFolder);

            foreach (ZipReader.Entry entry in entries)
            {
                if (entry.IsFolder)
                    continue;

                List<string> parts = entry.Path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Entries with "..", "." or a drive colon in any part are skipped, so no file is
                // written outside the BepInEx tree.
                if (parts.Count == 0 || parts.Any(p => p == ".." || p == "." || p.Contains(':')))
                {
                    notes.Add("left out (unsafe path): " + entry.Path);
                    continue;
                }

                // Archives laid out as BepInEx/plugins/... are treated the same as plugins/...
                if (parts.Count > 1 && parts[0].Equals("BepInEx", StringComparison.OrdinalIgnoreCase))
                    parts.RemoveAt(0);

                string top = parts[0].ToLowerInvariant();
                string target;
                // For example, "plugins/Foo/Foo.dll" goes to the plugin folder as Foo/Foo.dll,
                // "README.md" goes to the plugin folder root, and an unrecognised "Foo.dll" also
                // lands in the plugin folder.
                if (parts.Count == 1 && PackageFiles.Any(f => f.Equals(parts[0], StringComparison.OrdinalIgnoreCase)))
                {
                    target = Path.Combine(pluginFolder, parts[0]);
                }
                else if (parts.Count > 1 && top == "plugins")
                {
                    target = Path.Combine(pluginFolder, Join(parts.Skip(1)));
                }
                else if (parts.Count > 1 && top == "patchers")
                {
                    target = Path.Combine(patcherFolder, Join(parts.Skip(1)));
                }
                else if (parts.Count > 1 && top == "config")
                {
                    target = Path.Combine(bepinex, "config", Join(parts.Skip(1)));
                    // A config file that already exists is never overwritten, so the user's
                    // settings survive a reinstall.
                    if (File.Exists(target))
                    {
                        notes.Add("kept your settings: " + Join(parts.Skip(1)));
                        continue;
                    }
                }
                else if (parts.Count > 1 && top == "core")
                {
                    notes.Add("left out (BepInEx's own files): " + entry.Path);
                    continue;
                }
                else
                {
                    target = Path.Combine(pluginFolder, Join(parts));
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, entry.Data);
            }

            // The patcher folder is made only by writing files into it. If the archive had none,
            // an empty leftover folder is removed.
            if (Directory.Exists(patcherFolder) && !Directory.EnumerateFileSystemEntries(patcherFolder).Any())
                Directory.Delete(patcherFolder);
            return notes;
        }

        private static string Join(IEnumerable<string> parts)
        {
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        public static bool SafeName(string id)
        {
            // Letters, digits, '-', '.' and '_' are allowed, which rules out separators. A name
            // that contains ".." is rejected.
            return !string.IsNullOrEmpty(id)
                && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
                && !id.Contains("..");
        }

        // Moves an existing folder to the backup; when that is not possible
        // (files in use), its dlls are renamed out of the way and the rest deleted.
        private static void Retire(string folder, string backup, string id)
        {
            if (!Directory.Exists(folder))
                return;
            try
            {
                Directory.CreateDirectory(backup);
                // The backup folder is named after the id, the parent folder kind and the current
                // time, e.g. "Foo.plugins.<timestamp>".
                Directory.Move(folder, Path.Combine(backup, BackupName(id, Path.GetFileName(Path.GetDirectoryName(folder)))));
                return;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }

            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                // A dll that is in use cannot be deleted but can be renamed, so it gets the
                // .replaced suffix. The new copy can then be written, and CleanUp deletes the old
                // one later.
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    File.Move(file, UniqueName(file + Replaced));
                else if (!file.EndsWith(Replaced, StringComparison.OrdinalIgnoreCase))
                    TryDelete(file);
            }
        }

        private static string BackupName(string id, string kind)
        {
            return id + "." + kind + "." + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        }

        private static string UniqueName(string path)
        {
            // Adds a counter to the name until it is free, so "a.dll.replaced" is followed by
            // "a.dll.replaced2", then "a.dll.replaced3". These names still match CleanUp's
            // "*.replaced*" pattern.
            string name = path;
            int n = 2;
            while (File.Exists(name))
            {
                name = path + n.ToString(CultureInfo.InvariantCulture);
                n++;
            }
            return name;
        }

        public static void SetEnabled(InstalledMod mod, bool enabled)
        {
            for (int i = 0; i < mod.Dlls.Count; i++)
            {
                string dll = mod.Dlls[i];
                // Dlls already in the wanted state are skipped.
                if (dll.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == enabled)
                    continue;
                // Disabling turns "x.dll" into "x.dll.old", and enabling removes the four
                // characters of ".old" again.
                string renamed = enabled ? dll.Substring(0, dll.Length - Disabled.Length) : dll + Disabled;
                // A stale file at the target name is deleted first, because File.Move does not
                // overwrite.
                if (File.Exists(renamed))
                    File.Delete(renamed);
                File.Move(dll, renamed);
                // The record is updated in place, so Enabled reflects the rename without a new
                // Scan.
                mod.Dlls[i] = renamed;
            }
        }

        public static void Remove(InstalledMod mod, string backup)
        {
            Directory.CreateDirectory(backup);
            void MoveSingly(string dll) => MoveOrMark(dll, Path.Combine(backup, BackupName(mod.Id, "plugins") + "_" + Path.GetFileName(dll)));
            if (mod.Loose)
            {
                foreach (string dll in mod.Dlls)
                    MoveSingly(dll);
                return;
            }

            foreach (string folder in new[] { mod.Folder, mod.PatcherFolder }.Where(f => f.Length > 0 && Directory.Exists(f)))
            {
                try
                {
                    Directory.Move(folder, Path.Combine(backup, BackupName(mod.Id, Path.GetFileName(Path.GetDirectoryName(folder)))));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // When the folder cannot be moved, its dlls are disabled by renaming and a
                    // marker file is written. CleanUp moves the marked folder at the next start.
                    foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                        File.Move(dll, UniqueName(dll + Disabled));
                    File.WriteAllText(Path.Combine(folder, RemovedMark),
                        "removed by SkulInsight QoL; moved to the backup at the next start\n");
                    mod.Removed = true;
                }
            }
            // Loose dlls that Scan joined to the plugin folder (a mod that is not loose has one) are moved singly as well.
            string pluginsRoot = Path.GetDirectoryName(mod.Folder);
            // ToList takes a snapshot of the paths first, because MoveSingly moves files while the
            // list is being filtered.
            foreach (string dll in mod.Dlls.Where(d => File.Exists(d)
                && string.Equals(Path.GetDirectoryName(d), pluginsRoot, StringComparison.OrdinalIgnoreCase)).ToList())
                MoveSingly(dll);
        }

        private static void MoveOrMark(string file, string target)
        {
            try
            {
                File.Move(file, target);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // If a locked file cannot be moved, a dll is renamed to .replaced so CleanUp can
                // delete it. Other files stay where they are.
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    File.Move(file, UniqueName(file + Replaced));
            }
        }

        // Finishes what could not be done while the game held the files:
        // marked folders go to the backup, renamed dlls are deleted.
        public static int CleanUp(string bepinex, string backup)
        {
            // Counts both the marked folders moved to the backup and the .replaced files deleted.
            int count = 0;
            foreach (string root in new[] { Plugins(bepinex), Patchers(bepinex) }.Where(Directory.Exists))
            {
                foreach (string folder in Directory.GetDirectories(root).Where(f => File.Exists(Path.Combine(f, RemovedMark))))
                {
                    try
                    {
                        Directory.CreateDirectory(backup);
                        // The backup name uses the folder name and the root it came from, matching
                        // what Retire and Remove produce.
                        Directory.Move(folder, Path.Combine(backup, BackupName(Path.GetFileName(folder), Path.GetFileName(root))));
                        count++;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                    }
                }
                // The trailing wildcard also matches the numbered names from UniqueName. Files
                // still locked are skipped and counted at a later run.
                foreach (string file in Directory.GetFiles(root, "*.replaced*", SearchOption.AllDirectories))
                {
                    if (TryDelete(file))
                        count++;
                }
            }
            return count;
        }

        private static bool TryDelete(string file)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string ManagerOf(string bepinex)
        {
            // Backslashes are turned into forward slashes so one set of checks covers both styles,
            // and a null path counts as empty.
            string path = (bepinex ?? "").Replace('\\', '/');
            // Only a path that contains a profiles folder counts as managed. Known path fragments
            // then pick a manager name, and any other managed path gets a generic label.
            if (path.IndexOf("/profiles/", StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            if (path.IndexOf("r2modmanPlus-local", StringComparison.OrdinalIgnoreCase) >= 0)
                return "r2modman";
            if (path.IndexOf("Thunderstore Mod Manager", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Thunderstore Mod Manager";
            if (path.IndexOf("gale", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Gale";
            return "a mod manager";
        }
    }
}
