namespace DamageInsight.Daily
{
    // One record per run played on a day's board.
    public sealed class DailyTry
    {
        public string Date = "";
        // The board the run was played on; with the date it keeps one record apart from the others.
        public string Board = "normal";
        public int Seed;
        public string State = "";
        public string Mode = "normal";
        public int Level;                     // the highest level reached
        public string Numbers = "";            // the counters of this run, as JSON
        public string Run = "";                // the run record sent with the finish, as JSON
        public string RunId = "";
        public int Points;                     // the points the server gave
        public int Rank;                       // the place on the board: -1 refused, -3 played with other mods
        public int Of;
        public string Result = "";
        public string Pending = "";           // "" nothing to send; otherwise the finished run, as JSON
        // The achievement ids earned during this try's run, sent with its numbers.
        public readonly System.Collections.Generic.List<string> Achievements = new System.Collections.Generic.List<string>();

        public bool Played
        {
            // "started", "ended" and "finished" all count as played; an empty or other state means
            // the board can still be played.
            get { return State == "started" || State == "ended" || State == "finished"; }
        }

        // What the record is kept under.
        public string Key
        {
            // Date and board together make the key, so each board of a day holds one record.
            get { return DailyBoards.Key(Date, Board); }
        }
    }
}
