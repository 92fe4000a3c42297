using System;
using System.Reflection;

namespace DamageInsight.Coop
{
    // A time-limited test build, named and dated by the assembly's metadata.
    internal static class TestBuild
    {
        /// <summary>
        /// Empty when the attribute is missing or cannot be read.
        /// </summary>
        public static readonly string For = Read("SkulInsight.TestBuildFor");

        public static readonly DateTime? Until = ParseUntil(Read("SkulInsight.TestBuildUntil"));

        /// <summary>
        /// Both entries must be present and the date must parse. Otherwise none of the test-build
        /// checks apply.
        /// </summary>
        public static bool IsTestBuild => For.Length > 0 && Until.HasValue;

        public const string DateUrl = "https://dailies.example/api/dailies";

        // The date the daily server reports, so a clock set back does not keep the build alive.
        public static DateTime? ServerDate { get; internal set; }

        /// <summary>
        /// Reaching Until by either clock ends the build. The server date is midnight UTC of its
        /// day, so an Until at 18:00 UTC is passed by the server only on the following day.
        /// </summary>
        public static bool Expired => IsTestBuild && (DateTime.UtcNow >= Until.Value || (ServerDate is DateTime d && d >= Until.Value));

        // A test build may not start co-op until the server's date is known and the build has not ended.
        public static bool MayStart => !IsTestBuild || (ServerDate.HasValue && !Expired);

        // The `date` entry of the server's answer, read as UTC.
        internal static bool TryParseServerDate(string json, out DateTime date)
        {
            date = default;
            // Only the first "date" in yyyy-MM-dd form counts. A null answer is treated as empty
            // and fails.
            var match = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"date\"\\s*:\\s*\"(\\d{4}-\\d{2}-\\d{2})\"");
            return match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out date);
        }

        /// <summary>
        /// Use only when IsTestBuild holds, since Until must have a value. The time is shown in
        /// local time.
        /// </summary>
        public static string Line => $"SkulInsight co-op TEST BUILD by MideTro  ·  for {For}  ·  until {Until.Value.ToLocalTime():yyyy-MM-dd HH:mm}  ·  please don't share";

        private static string Read(string key)
        {
            try
            {
                // If the key appears more than once, the first attribute found is used.
                return System.Linq.Enumerable.FirstOrDefault(
                    typeof(TestBuild).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>(),
                    a => a.Key == key)?.Value ?? "";
            }
            catch (Exception) { return ""; }
        }

        // Read as UTC.
        private static DateTime? ParseUntil(string text)
        {
            // Text without a zone is taken as UTC, and text with an offset is converted to UTC.
            // Unparseable text gives null, which makes this not a test build.
            if (!DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var utc)) return null;
            return utc;
        }
    }
}
