/*
 * Turns the difference between two build snapshots into RunEvent records stamped with time t, in a
 * fixed order of parts. Skulls and Pieces take the counted difference by id from Minus both ways,
 * then pair a removed piece with an added one into one awaken or turned event before listing the
 * rest. Inscriptions reads and updates maxSteps, so reusing one dictionary across calls keeps a
 * step from being filed twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.History;

public sealed class BuildSnapshot
{
    public sealed class Piece
    {
        public string Id = "";
        public string Name = "";
        public string Rarity = "";
        public int Level;
        /// <summary>
        /// Skulls pairs a removed skull with an added one whose Id equals this; an empty value
        /// never pairs.
        /// </summary>
        public string Next = "";
        public string Extra = "";
    }

    public Piece? Fragment;
    public readonly List<Piece> Skulls = new();
    public string Held = "";
    public readonly List<Piece> Items = new();
    public readonly List<Piece> Essences = new();
    public readonly List<Piece> Darks = new();
    public readonly Dictionary<string, (string Name, int State, int Step)> Inscriptions = new();
    public readonly HashSet<string> Tuned = new();
}

public static class BuildDiff
{
    // The events for what changed at time `t`, in the terms the player knows.
    public static List<RunEvent> Compare(BuildSnapshot before, BuildSnapshot after, int t,
        ICollection<(string Before, string After)>? changed, Dictionary<string, int>? maxSteps)
    {
        var events = new List<RunEvent>();

        Skulls(before, after, t, events);
        Pieces(before.Items, after.Items, t, changed, "item", "item-", "item~", events);
        Pieces(before.Essences, after.Essences, t, changed, "essence", "essence-", "essence~", events);
        Darks(before, after, t, events);

        // Only a new non-empty fragment id is filed, a null before counts as different, and losing
        // the fragment files nothing.
        if (after.Fragment is { Id.Length: > 0 } f && f.Id != before.Fragment?.Id)
            events.Add(new RunEvent { T = t, Kind = "fragment", Id = f.Id, Name = f.Name });

        Inscriptions(after, t, maxSteps, events);
        foreach (var id in after.Tuned.Where(k => !before.Tuned.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
            events.Add(new RunEvent
            {
                T = t, Kind = "tuned", Id = id,
                Name = after.Inscriptions.TryGetValue(id, out var i) ? i.Name : id
            });

        return events;
    }

    private static void Skulls(BuildSnapshot before, BuildSnapshot after, int t, List<RunEvent> events)
    {
        var olds = Minus(before.Skulls, after.Skulls);
        var news = Minus(after.Skulls, before.Skulls);

        // Loops over a copy so matched pieces can leave news; each old skull pairs at most once.
        foreach (var n in news.ToList())
        {
            var o = olds.FirstOrDefault(r => r.Next.Length > 0 && r.Next == n.Id);
            if (o is null) continue;
            events.Add(new RunEvent { T = t, Kind = "awaken", Id = n.Id, Name = n.Name, Other = o.Id, OtherName = o.Name });
            olds.Remove(o);
            news.Remove(n);
        }

        // What is left pairs by position. With two news and three olds, both news become skull
        // events replacing olds[0] and olds[1], and olds[2] becomes skull-.
        for (var i = 0; i < news.Count; i++)
        {
            var o = i < olds.Count ? olds[i] : null;
            events.Add(new RunEvent { T = t, Kind = "skull", Id = news[i].Id, Name = news[i].Name, Other = o?.Id ?? "", OtherName = o?.Name ?? "" });
        }
        for (var i = news.Count; i < olds.Count; i++)
            events.Add(new RunEvent { T = t, Kind = "skull-", Id = olds[i].Id, Name = olds[i].Name });
    }

    private static void Pieces(List<BuildSnapshot.Piece> before, List<BuildSnapshot.Piece> after, int t,
        ICollection<(string Before, string After)>? changed, string taken, string lost, string turned, List<RunEvent> events)
    {
        var olds = Minus(before, after);
        var news = Minus(after, before);

        foreach (var n in news.ToList())
        {
            // changed holds (before id, after id) pairs; when it is null no piece is turned and
            // all differences become lost or taken.
            var o = olds.FirstOrDefault(r => changed != null && changed.Contains((r.Id, n.Id)));
            if (o is null) continue;
            events.Add(new RunEvent { T = t, Kind = turned, Id = n.Id, Name = n.Name, Other = o.Id, OtherName = o.Name });
            olds.Remove(o);
            news.Remove(n);
        }

        foreach (var o in olds) events.Add(new RunEvent { T = t, Kind = lost, Id = o.Id, Name = o.Name });
        foreach (var n in news) events.Add(new RunEvent { T = t, Kind = taken, Id = n.Id, Name = n.Name });
    }

    // A dark only goes in when it is new or has gone up a level.
    private static void Darks(BuildSnapshot before, BuildSnapshot after, int t, List<RunEvent> events)
    {
        foreach (var d in after.Darks)
        {
            // Repeats of an id compare with the first copy before; a lower level or a dark that
            // went away files nothing.
            var o = before.Darks.FirstOrDefault(b => b.Id == d.Id);
            if (o is null || d.Level > o.Level)
                events.Add(new RunEvent { T = t, Kind = "dark", Id = d.Id, Name = d.Name, Value = d.Level });
        }
    }

    // A step is filed the first time it is reached for the run. It has no undo.
    private static void Inscriptions(BuildSnapshot after, int t, Dictionary<string, int>? maxSteps, List<RunEvent> events)
    {
        // With no dictionary passed, a new one is used each call, so every step above zero is
        // filed every time.
        maxSteps ??= new Dictionary<string, int>();
        foreach (var kv in after.Inscriptions.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var step = kv.Value.Step;
            // A missing key leaves done at 0. With x at 2 stored, step 3 files an event and stores
            // 3, and a later step 3 is skipped.
            maxSteps.TryGetValue(kv.Key, out var done);
            if (step <= done) continue;
            maxSteps[kv.Key] = step;
            events.Add(new RunEvent { T = t, Kind = "insc", Id = kv.Key, Name = kv.Value.Name, Value = step });
        }
    }

    // What is in A and not matched in B. Counting matters: two of one item are two items.
    private static List<BuildSnapshot.Piece> Minus(List<BuildSnapshot.Piece> a, List<BuildSnapshot.Piece> b)
    {
        // Each match removes one copy of the id, so a = [X, X] and b = [X] leaves [X].
        var left = b.Select(p => p.Id).ToList();
        var rest = new List<BuildSnapshot.Piece>();
        foreach (var p in a)
        {
            var i = left.IndexOf(p.Id);
            if (i >= 0) left.RemoveAt(i);
            else rest.Add(p);
        }
        return rest;
    }
}
