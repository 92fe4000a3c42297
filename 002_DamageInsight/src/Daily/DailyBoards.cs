/*
 * Builds and reads board names and per-day storage keys; a board name is a base from Bases,
 * optionally followed by "+dlc".
 */
namespace DamageInsight.Daily {

public static class DailyBoards {
    public static readonly string[] Bases = { "normal", "dm", "dm10" };
    public const string Normal = "normal";
    /// <summary>The mode a Dark Mirror board is played in (DailyInfo.Mode).</summary>
    public const string ModeDarkMirror = "darkmirror";

    public static string Of(string baseName, bool dlc) => dlc ? baseName + "+dlc" : baseName;
    /// <summary>
    /// A null board counts as "normal"; "dm10+dlc" yields "dm10".
    /// </summary>
    public static string BaseOf(string board) => (board ?? "normal").Split('+')[0];
    public static bool HasDlc(string board) => board != null && board.EndsWith("+dlc", System.StringComparison.Ordinal);
    public static bool IsBoard(string board) =>
        System.Linq.Enumerable.Any(Bases, b => board == b || board == b + "+dlc");
    /// <summary>
    /// The normal board keeps the bare date as its key and any other board appends "|board": Key(d,
    /// "dm") gives d + "|dm", and DateOf splits at '|' to get d back.
    /// </summary>
    public static string Key(string date, string board) =>
        string.IsNullOrEmpty(board) || board == "normal" ? date ?? "" : date + "|" + board;
    public static string DateOf(string key) => (key ?? "").Split('|')[0];
}
}
