using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Mods;

/// <summary>
/// One installed mod of the settings window's mods list: its folder, its DLLs and the info it declares.
/// </summary>
public sealed class InstalledMod
{
    /// <summary>Folder name of the mod, in "Owner-Mod" form where it has an owner.</summary>
    public string Id = "";

    /// <summary>Full path of its folder; "" when the mod sits loose in the plugins folder.</summary>
    public string Folder = "";

    /// <summary>Full path of its patcher folder, if any.</summary>
    public string PatcherFolder = "";

    /// <summary>Its DLLs; disabled ones don't end in .dll.</summary>
    public readonly List<string> Dlls = new List<string>();
    /// <summary>
    /// When Name is "", Title falls back to the folder name. Only the first hyphen splits Id, and
    /// underscores become spaces: "Owner-Cool_Mod" gives owner "Owner" and title "Cool Mod".
    /// </summary>
    public string Name = "";
    public string Version = "";
    public string Description = "";
    public string Website = "";

    /// <summary>Tells a removed mod from a disabled one.</summary>
    public bool Removed;

    public bool Loose => Folder.Length == 0;
    /// <summary>
    /// A mod counts as enabled when at least one of its DLLs ends in .dll, ignoring case. A mod
    /// with no DLLs is never enabled.
    /// </summary>
    public bool Enabled => Dlls.Any(d => d.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
    public bool HasDlls => Dlls.Count > 0;

    /// <summary>The mod's own name where it declared one, the folder name otherwise.</summary>
    public string Title => Name.Length > 0 ? Name.Replace('_', ' ')
        : (Id.Contains('-') ? Id.Substring(Id.IndexOf('-') + 1).Replace('_', ' ') : Id);

    /// <summary>The owner part of an "Owner-Mod" folder name; "" for an owner-less one.</summary>
    public string Owner => Id.Contains('-') ? Id.Substring(0, Id.IndexOf('-')) : "";
}
