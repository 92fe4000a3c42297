/*
 * Holds one mod as found on disk: its plugin and patcher folders, every dll that belongs to it,
 * and the metadata read from its manifest. Enabled is true while at least one dll keeps a plain
 * .dll ending, and a mod with no folder counts as loose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Mods
{
    public sealed class InstalledMod
    {
        public bool Removed;

        public string Id = "";
        public string Folder = "";
        public string PatcherFolder = "";
        public readonly List<string> Dlls = new List<string>();
        public string Name = "";
        public string Version = "";
        public string Description = "";
        public string Website = "";

        // A single dll straight in the plugins folder.
        public bool Loose => Folder.Length == 0;

        /// <summary>
        /// A dll renamed with the .old suffix ends in .dll.old, so it does not count here; a mod
        /// with only renamed dlls reads as disabled.
        /// </summary>
        public bool Enabled => Dlls.Any(d => d.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));

        public bool HasDlls => Dlls.Count > 0;

        public string Title
        {
            get
            {
                if (Name.Length > 0)
                    return Name.Replace('_', ' ');
                // With no manifest name, an id such as "Team-Cool_Mod" gives "Cool Mod", and an id
                // without a dash is shown as it is.
                if (!Id.Contains('-'))
                    return Id;
                return Id.Substring(Id.IndexOf('-') + 1).Replace('_', ' ');
            }
        }

        public string Owner => Id.Contains('-') ? Id.Substring(0, Id.IndexOf('-')) : "";
    }
}
