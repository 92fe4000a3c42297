/*
 * Reads leaderboard JSON replies into plain objects. Board holds one day's ranked entries plus the
 * player's own row, RunDetail holds one entry's points breakdown, scoring rules and recorded run,
 * and FinishAnswer holds the reply after a run is submitted. Each FromJson returns null when the
 * reply cannot be parsed or lacks its key field. BoardEntry.FromNode is shared by Board and
 * RunDetail to read a single ranked row.
 */
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Describe;
using DamageInsight.History;

namespace DamageInsight.Daily {
public sealed class BoardEntry {
    public int Rank;
    public int Points;
    public int PlaySeconds;
    public int StagesReached;
    public int BossKills;
    public int Kills;
    public int Days;
    public int Wins;
    public string Name = "";
    public string Result = "";
    public string Skull = "";
    public readonly List<string> EndBosses = new List<string>();
    public string Id = "";
    public bool You;
    public readonly System.Collections.Generic.List<(string Key, int Points, int Value)>
        Bonuses = new System.Collections.Generic.List<(string Key, int Points, int Value)>();

    public bool HasRun;
    public int Base;
    public int Likes;
    public int Streak;
    public bool Liked;
    public int MonthBonus;

    /// <summary>
    /// Only the exact result text "win" counts as a won run.
    /// </summary>
    public bool Won => Result == "win";

    /// <summary>
    /// Missing strings become empty text rather than null, so callers can compare or display them
    /// without checks.
    /// </summary>
    internal static BoardEntry FromNode(Node n) {
        var e = new BoardEntry {
            Rank = (int)n.Num("rank"),
            Points = (int)n.Num("points"),
            PlaySeconds = (int)n.Num("playSeconds"),
            StagesReached = (int)n.Num("stagesReached"),
            BossKills = (int)n.Num("bossKills"),
            Kills = (int)n.Num("kills"),
            Days = (int)n.Num("days"),
            Wins = (int)n.Num("wins"),
            Name = n.Str("name") ?? "",
            Result = n.Str("result") ?? "",
            Skull = n.Str("skull") ?? "",
            You = n.Bool("you"),
            Id = n.Str("id") ?? "",
            HasRun = n.Bool("hasRun"),
            Base = (int)n.Num("base"), Likes = (int)n.Num("likes"), Streak = (int)n.Num("streak"), Liked = n.Bool("liked"),
            MonthBonus = (int)n.Num("monthBonus"),
        };
        // endBosses is taken only when the raw value is a list of objects, and any non-string
        // items in it are ignored.
        if (n.Raw("endBosses") is System.Collections.Generic.List<object> eb)
            e.EndBosses.AddRange(eb.OfType<string>());
        // Each bonus becomes a (key, points, value) tuple, kept in the order the reply lists them.
        foreach (Node b in n.List("bonuses")) e.Bonuses.Add((b.Str("key") ?? "", (int)b.Num("points"), (int)b.Num("value")));
        return e;
    }
}

public sealed class Board {
    public string Date = "";
    public string Month = "";
    public string Mode = "";
    public string Level = "";
    public string Name = "normal";
    public int Count;
    public double Factor = 1;
    public BoardEntry You;
    public readonly List<BoardEntry> Entries = new List<BoardEntry>();

    /// <summary>
    /// Needs an "entries" field; without it the reply is not treated as a board and null is
    /// returned.
    /// </summary>
    public static Board FromJson(string json) {
        Node root = DailyInfo.Parse(json);
        if (root.IsNull || !root.Has("entries")) return null;
        // Level is kept as text formatted with the invariant culture so it does not depend on the
        // user's locale; Factor defaults to 1 when absent.
        var b = new Board {
            Date = root.Str("date") ?? "",
            Month = root.Str("month") ?? "",
            Mode = root.Str("mode") ?? "",
            Level = ((int)root.Num("level")).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Count = (int)root.Num("count"),
            Factor = root.Num("factor", 1),
        };
        string board = root.Str("board");
        b.Name = !string.IsNullOrEmpty(board) ? board : "normal";
        foreach (Node n in root.List("entries")) b.Entries.Add(BoardEntry.FromNode(n));
        // The player's own row is parsed separately and stays null when the reply has no "you"
        // node.
        Node you = root.Child("you");
        if (!you.IsNull) b.You = BoardEntry.FromNode(you);
        return b;
    }
}

public sealed class RunDetail {
    public string Date = "";
    public string Mode = "normal";
    public int Level;
    public double Factor = 1.0;
    public readonly List<(string Key, long Value, int Points)> Breakdown = new List<(string Key, long Value, int Points)>();
    /// <summary>
    /// Formula defaults to 2, the same fallback FromJson uses when the reply gives none.
    /// </summary>
    public int Formula = 2;
    public readonly System.Collections.Generic.Dictionary<string, long> Rules = new System.Collections.Generic.Dictionary<string, long>();
    public BoardEntry Entry;

    public RunDetail() { }

    /// <summary>
    /// The scoring rules FromJson requires in the "rules" node before it fills Rules, in the order
    /// they are stored.
    /// </summary>
    public static readonly string[] RuleKeys = {
        "win",
        "speed", "stage", "boss", "extraBoss",
        "flawlessRoom", "flawlessBoss",
        "taken", "goldPerPoint", "bone",
    };
    public RunRecord Run;

    /// <summary>
    /// Returns null unless the reply has an "entry" node; breakdown rows become (key, value,
    /// points) tuples with the value read as long.
    /// </summary>
    public static RunDetail FromJson(string json) {
        Node root = DailyInfo.Parse(json);
        if (root.IsNull || root.Child("entry").IsNull) return null;
        var d = new RunDetail {
            Date = root.Str("date") ?? "",
            Mode = root.Str("mode") ?? "normal",
            Level = (int)root.Num("level"),
            Factor = root.Num("factor", 1),
            Formula = (int)root.Num("formula", 2),
            Entry = BoardEntry.FromNode(root.Child("entry")),
        };
        foreach (Node s in root.List("breakdown"))
            d.Breakdown.Add((s.Str("key") ?? "", (long)s.Num("value"), (int)s.Num("points")));
        // Each rule value is cast to long before being stored under its key.
        Node rules = root.Child("rules");
        // Правила берутся, только если ответ содержит все ключи.
        if (!rules.IsNull && System.Linq.Enumerable.All(RuleKeys, k => rules.Raw(k) != null))
            foreach (string k in RuleKeys) d.Rules[k] = (long)rules.Num(k);
        Node run = root.Child("run");
        if (!run.IsNull) {
            RunRecord r = RunRecord.FromNode(run);
            // A run that RunRecord.FromNode cannot build is dropped; a kept run has its Picture
            // and Favourite flags cleared before it is attached.
            if (r != null) { r.Picture = false; r.Favourite = false; d.Run = r; }
        }
        return d;
    }
}

public sealed class FinishAnswer {
    public string Name = "";
    public int Points;
    public int Rank, Of;
    public bool Modded;

    public static FinishAnswer FromJson(string json) {
        Node root = DailyInfo.Parse(json);
        // Only a reply whose "ok" flag is true yields an answer; otherwise the caller gets null.
        if (root.IsNull || !root.Bool("ok")) return null;
        return new FinishAnswer {
            Name = root.Str("name") ?? "",
            Points = (int)root.Num("points"),
            Rank = (int)root.Num("rank"),
            Of = (int)root.Num("of"),
            Modded = root.Bool("modded"),
        };
    }
}
}
