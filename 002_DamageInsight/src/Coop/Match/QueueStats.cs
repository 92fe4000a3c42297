namespace DamageInsight.Coop.Match
{
    using System;
    using System.Globalization;

    /// <summary>Queue activity: who is searching right now, and when people actually do.
    ///
    /// The hourly distribution arrives in UTC; the UI renders each hour span in local time.</summary>
    public sealed class QueueStats
    {
        /// <summary>
        /// These counts come straight from the server, and absent keys read as 0.
        /// </summary>
        public int Looking;
        public int InMatch;
        public int Normal;
        public int DarkMirror;
        public int Any;
        /// <summary>Matches the server saw in the last hour.</summary>
        public int MatchesLastHour;
        /// <summary>How many days the hourly distribution covers.</summary>
        public int HoursDays;
        /// <summary>Matches that began in each UTC hour over HoursDays, always 24 entries.</summary>
        public int[] HoursUtc;

        /// <summary>Parse the data-only queue subset. <c>null</c> means the server is not this
        /// build/schema: an absent optional key still means a well-formed zero.</summary>
        public static QueueStats Parse(string json)
        {
            DamageInsight.Describe.Node root;
            try
            {
                // Blank input becomes an empty node, which fails the looking check below and
                // returns null.
                root = string.IsNullOrWhiteSpace(json) ? default(DamageInsight.Describe.Node) : DamageInsight.Describe.GearDoc.ParseNode(json);
            }
            catch (Exception) { return null; }
            // looking must be present as a number. It is the mark that the document has this
            // schema.
            if (root.IsNull || !(root.Raw("looking") is double)) return null;
            var byMode = root.Child("byMode");
            var s = new QueueStats
            {
                Looking = (int)root.Num("looking", 0),
                InMatch = (int)root.Num("inMatch", 0),
                MatchesLastHour = (int)root.Num("matchesLastHour", 0),
                Normal = byMode.IsNull ? 0 : (int)byMode.Num("normal", 0),
                DarkMirror = byMode.IsNull ? 0 : (int)byMode.Num("darkmirror", 0),
                Any = byMode.IsNull ? 0 : (int)byMode.Num("any", 0),
                HoursDays = (int)root.Num("hoursDays", 0)
            };
            // A distribution of any other length is ignored and HoursUtc stays null, so hours
            // never misalign.
            var hours = root.Numbers("hoursUtc");
            if (hours != null && hours.Count == 24)
            {
                s.HoursUtc = new int[24];
                // Negative counts are clamped to zero.
                for (int i = 0; i < 24; ++i) s.HoursUtc[i] = Math.Max(0, (int)hours[i]);
            }
            return s;
        }

        /// <summary>The busiest UTC hour of the day, or -1 when there is no distribution to read.</summary>
        public int BusiestUtcHour
        {
            get
            {
                if (HoursUtc == null) return -1;
                int best = -1;
                for (int i = 0; i < 24; ++i)
                    if (HoursUtc[i] > 0 && (best < 0 || HoursUtc[i] > HoursUtc[best])) best = i;
                return best;
            }
        }

        /// <summary>A one-hour span formatted for the local zone, start to next-hour end.</summary>
        public static string LocalHourSpan(int utcHour, DateTime utcNow, TimeZoneInfo zone = null)
        {
            // Today's UTC date anchors the hour, so the span follows today's offset, including
            // daylight saving. Example: utcHour 18 in a UTC+2 zone gives 20:00–21:00.
            DateTime start = TimeZoneInfo.ConvertTimeFromUtc(
                new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, 0, 0, 0, DateTimeKind.Utc).AddHours(utcHour),
                zone ?? TimeZoneInfo.Local);
            int startHour = start.Hour;
            // The end wraps 23 to 0. The start minute is reused for the end, so a half-hour zone
            // prints, for example, 05:30–06:30.
            int endHour = (start.Hour + 1) % 24;
            return startHour.ToString("00", CultureInfo.InvariantCulture) + ":" + start.Minute.ToString("00", CultureInfo.InvariantCulture) + "–"
                   + endHour.ToString("00", CultureInfo.InvariantCulture) + ":" + start.Minute.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
