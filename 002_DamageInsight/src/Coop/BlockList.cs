/*
 * Keeps a capped list of blocked player keys with their last names. The list is read from a
 * tab-separated text file on first use and rewritten in full after each change. Adding ignores
 * empty or already listed keys. Read and write errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Social;

namespace DamageInsight.Coop;

/// <summary>
/// The player's block list, kept on this device only. One line per player in coop_blocked.txt:
/// player key, a tab, last known name.
/// </summary>
internal static class BlockList
{
    public const int Max = 200;

    private static List<(string Key, string Name)> _entries;
    /// <summary>
    /// The file is read on the first access to Entries, and read again on the access after Reload
    /// clears the cache.
    /// </summary>
    private static List<(string Key, string Name)> Entries => _entries ??= Load();

    /// <summary>Points the list at another file instead of the default one. Null in every normal run.</summary>
    internal static string PathOverride;
    private static string FilePath => PathOverride ?? Path.Combine(ModData.Root, "coop_blocked.txt");

    public static int Count => Entries.Count;
    public static IReadOnlyList<(string Key, string Name)> All => Entries;

    public static bool Contains(string key) => !string.IsNullOrEmpty(key) && Entries.Any(e => e.Key == key);

    public static void Add(string key, string name)
    {
        if (string.IsNullOrEmpty(key) || Contains(key)) return;
        Entries.Add((key, Protocol.CleanName(name, 0).Replace('\t', ' ')));
        while (Entries.Count > Max) Entries.RemoveAt(0);   // oldest first past the cap
        Save();
    }

    public static void Remove(string key)
    {
        if (Entries.RemoveAll(e => e.Key == key) > 0) Save();
    }

    public static IEnumerable<string> Keys => Entries.Select(e => e.Key);

    internal static void Reload() => _entries = null;   // the file is read again on next use

    private static List<(string, string)> Load()
    {
        var list = new List<(string, string)>();
        try
        {
            if (!File.Exists(FilePath)) return list;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var trimmed = line.Trim();
                // This skips the '#' header line that Save writes.
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                var tab = trimmed.IndexOf('\t');
                var key = tab < 0 ? trimmed : trimmed[..tab];
                // Only keys of exactly 17 characters starting with 'k' are kept. For a repeated
                // key, the first line wins.
                if (key.Length == 17 && key[0] == 'k' && !list.Any(e => e.Item1 == key))
                    list.Add((key, tab < 0 ? "" : trimmed[(tab + 1)..]));
            }
        }
        catch (Exception ex)
        {
            // The list parsed so far is returned, so a failed read leaves an empty or partial list
            // instead of an exception.
            Plugin.Log?.LogWarning($"[Coop] block: the block list could not be read ({ex.Message})");
        }
        return list;
    }

    private static void Save()
    {
        try
        {
            var lines = new List<string>
            {
                "# SkulInsight co-op: players you blocked (the matchmaker never pairs you again)."
                + " Undo in the Co-op window.",
            };
            lines.AddRange(Entries.Select(e => e.Key + "\t" + e.Name));
            // If the write fails, the list in memory and the file differ until the next successful
            // save.
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Coop] block: the block list could not be saved ({ex.Message})");
        }
    }
}
