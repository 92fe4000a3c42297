using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Crash
{
    // One kind of error seen in a session: what it is, how often and when it happened.
    public sealed class ErrorRecord
    {
        public int Number;
        public string Kind = "";
        public Classification Class;
        public string Message = "";
        public List<string> Frames = new List<string>();
        public int Count;
        public readonly List<DateTime> Recent = new List<DateTime>(); // the latest times it happened
        public DateTime First, Last;

        /// <summary>
        /// Only the exact kind "Caught" counts.
        /// </summary>
        public bool Caught => Kind == "Caught";

        /// <summary>
        /// Only times kept in Recent are checked; both ends are inclusive.
        /// </summary>
        public bool HappenedBetween(DateTime from, DateTime to) => Recent.Any(t => t >= from && t <= to);
    }
}
