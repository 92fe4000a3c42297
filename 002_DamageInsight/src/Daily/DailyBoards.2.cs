namespace DamageInsight.Daily {
    /// <summary>
    /// The leaderboards a daily run can be on: the bases <c>normal</c>, <c>dm</c> and <c>dm10</c>,
    /// each with a <c>+dlc</c> variant.
    /// </summary>
    public static class DailyBoards {
        /// <summary>`dm10` is Dark Mirror advanced to level 10.</summary>
        public static readonly string[] Bases = { "normal", "dm", "dm10" };

        public static string Of(string baseName, bool dlc) => dlc ? baseName + "+dlc" : baseName;

        /// <summary>
        /// A null board reads as "normal". "dm10+dlc" gives "dm10".
        /// </summary>
        public static string BaseOf(string board) => (board ?? "normal").Split('+')[0];

        /// <summary>
        /// Only a trailing "+dlc" counts, compared ordinally.
        /// </summary>
        public static bool HasDlc(string board) => board != null && board.EndsWith("+dlc", System.StringComparison.Ordinal);

        public static bool IsBoard(string board) {
            // Only the six exact names pass. "DM", "dm+dlc+dlc" and null are all rejected.
            foreach (string b in Bases) if (board == b || board == b + "+dlc") return true;
            return false;
        }

        /// <summary>
        /// The key a run is settled under: <c>date|board</c>, the <c>|normal</c> suffix left off.
        /// </summary>
        public static string Key(string date, string board)
            => string.IsNullOrEmpty(board) || board == "normal" ? (date ?? "") : date + "|" + board;

        /// <summary>The date part of a board's day key.</summary>
        public static string DateOf(string key) => (key ?? "").Split('|')[0];
    }
}
