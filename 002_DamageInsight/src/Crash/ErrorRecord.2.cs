using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Crash
{
    /// <summary>One distinct exception; its repeats aggregate into Count, First, Last and Recent.</summary>
    public sealed class ErrorRecord
    {
        public int Number;
        public string Kind = "";
        /// <summary>
        /// Caught is true only when Kind is exactly "Caught", compared case-sensitively.
        /// </summary>
        public bool Caught => Kind == "Caught";
        public string Message = "";
        public Classification Class;
        public List<string> Frames = new List<string>();
        /// <summary>
        /// Count can be higher than Recent.Count when only some of the occurrences are kept in
        /// Recent.
        /// </summary>
        public int Count;
        public DateTime First;
        public DateTime Last;
        /// <summary>When each recorded occurrence happened.</summary>
        public readonly List<DateTime> Recent = new List<DateTime>();

        /// <summary>Did this error happen within [from, to]?</summary>
        public bool HappenedBetween(DateTime from, DateTime to) { return Recent.Any(t => t >= from && t <= to); }
    }
}
