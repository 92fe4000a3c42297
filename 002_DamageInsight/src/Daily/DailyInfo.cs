/*
 * Turns server JSON into DailyInfo records for the day's boards. FromJson reads one board from
 * top-level fields, ListFromJson reads each recognised entry under "boards", and ChampionsFromJson
 * collects board and name pairs. All three go through Parse, which turns empty text or a parse
 * exception into a default node instead of throwing.
 */
using System;
using System.Collections.Generic;
using DamageInsight.Describe;

namespace DamageInsight.Daily {

public sealed class DailyInfo {
    public string Date = "";
    public string Board = "normal";
    public bool Dlc;
    public string Mode = "normal";
    public int Level;
    public int Seed;
    public int Formula;
    public int SecondsLeft;
    public readonly List<(string Id, int Points)> Achievements = new List<(string Id, int Points)>();

    public bool DarkMirror => Mode == "darkmirror";

    public static DailyInfo FromJson(string json) {
        Node root = Parse(json);
        string date;
        // Without a non-empty "date" there is no record; missing numbers fall back to 0 and a
        // missing mode to "normal".
        if (root.IsNull || string.IsNullOrEmpty(date = root.Str("date"))) return null;

        var info = new DailyInfo {
            Date = date,
            Seed = (int)root.Num("seed", 0),
            Mode = root.Str("mode") ?? "normal",
            Level = (int)root.Num("level", 0),
            Formula = (int)root.Num("formula", 0),
            SecondsLeft = (int)root.Num("secondsLeft", 0),
        };
        string board = root.Str("board");
        info.Board = !string.IsNullOrEmpty(board) ? board : "normal";
        info.Dlc = root.Bool("dlc");
        return info;
    }

    public static List<DailyInfo> ListFromJson(string json) {
        Node root = Parse(json);
        string date;
        // The list form needs both a date and a "boards" field, and that one date is shared by
        // every board.
        if (root.IsNull || string.IsNullOrEmpty(date = root.Str("date")) || !root.Has("boards")) return null;

        var list = new List<DailyInfo>();
        foreach (Node b in root.List("boards")) {
            string board = b.Str("board") ?? "";
            // Boards whose name is not a known base or base plus "+dlc" are skipped rather than
            // failing the whole list.
            if (!DailyBoards.IsBoard(board)) continue;
            // Seed, mode and level come from each board, while Formula and SecondsLeft are read
            // from the root and repeat across boards.
            var info = new DailyInfo {
                Date = date,
                Board = board,
                Dlc = b.Bool("dlc"),
                Seed = (int)b.Num("seed", 0),
                Mode = b.Str("mode") ?? "normal",
                Level = (int)b.Num("level", 0),
                Formula = (int)root.Num("formula", 0),
                SecondsLeft = (int)root.Num("secondsLeft", 0),
            };
            foreach (Node a in b.List("achievements")) {
                string id = a.Str("id");
                // Achievements with an empty or missing id are dropped.
                if (!string.IsNullOrEmpty(id)) info.Achievements.Add((id, (int)a.Num("points", 0)));
            }
            list.Add(info);
        }
        // An empty result becomes null, so having no usable boards looks the same to callers as a
        // bad reply.
        return list.Count > 0 ? list : null;
    }

    public static List<(string Board, string Name)> ChampionsFromJson(string json) {
        var list = new List<(string, string)>();
        Node root = Parse(json);
        if (root.IsNull) return list;
        foreach (Node c in root.List("champions")) {
            string name = c.Str("name");
            // Entries without a name are skipped and '<' and '>' are removed from the rest; the
            // list is empty, not null, when parsing fails.
            if (!string.IsNullOrEmpty(name)) list.Add((c.Str("board") ?? "", name.Replace("<", "").Replace(">", "")));
        }
        return list;
    }

    internal static Node Parse(string json) {
        Node node;
        try { node = !string.IsNullOrWhiteSpace(json) ? GearDoc.ParseNode(json) : default; } catch (Exception) { node = default; }
        return node;
    }
}
}
