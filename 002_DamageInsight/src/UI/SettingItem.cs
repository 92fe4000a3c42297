using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DamageInsight.Core;

namespace DamageInsight.UI
{
    public sealed class SettingItem
    {
        public SettingKind Kind;
        public string Section = "";
        public string Label = "";
        public string Help = "";
        public ConfigEntryBase Entry;
        public string Action;           // settings-manager action key
        public bool Wraps = true;       // does the value cycle past its ends?
        public bool ShowsIcon;          // does the centered value cell carry an icon label?

        internal readonly List<object> Steps = new List<object>();
        public Func<string> HelpProvider;                     // help text computed on demand
        internal Func<List<object>> StepsProvider;            // rows whose values are computed on demand
        /// <summary>
        /// Invariant culture keeps decimal points as '.' whatever the player's locale.
        /// </summary>
        internal Func<object, string> Formatter = v => Convert.ToString(v, CultureInfo.InvariantCulture);

        public string CurrentHelp => HelpProvider?.Invoke() ?? Help;
        public string Format(object value) => value == null ? "" : Formatter(value);
        public string DefaultText => Entry != null ? Format(Entry.DefaultValue) : "";

        public string ButtonLabel;

        // Effective cycle: authored steps, plus the current value wedged in — sorted among
        // numbers, or at the front otherwise.
        public List<object> Values()
        {
            // A StepsProvider list is used as returned and may receive the insert below. Steps is
            // copied, so the authored list is never changed.
            var values = StepsProvider != null ? StepsProvider() : new List<object>(Steps);
            var current = Entry?.BoxedValue;
            // A current value missing from the steps is added so it can be shown and located.
            // Steps 1, 2, 5 with current 3 give 1, 2, 3, 5, and a current 9 goes at the end.
            if (current == null || values.Any(v => Same(v, current))) return values;
            if (IsNumber(current))
            {
                var x = Convert.ToDouble(current, CultureInfo.InvariantCulture);
                var at = values.FindIndex(v => IsNumber(v) &&
                                               Convert.ToDouble(v, CultureInfo.InvariantCulture) > x);
                values.Insert(at < 0 ? values.Count : at, current);
            }
            else values.Insert(0, current);
            return values;
        }

        // First index of `value` in `values`, or 0.
        public static int IndexOf(IList<object> values, object value)
        {
            for (var i = 0; i < values.Count; i++) if (Same(values[i], value)) return i;
            // Not found also returns 0, which cannot be told apart from a match at index 0.
            return 0;
        }

        /// <summary>
        /// Numbers compare by value across types within 0.0001, so int 2 matches float 2.0.
        /// Anything else falls back to Equals.
        /// </summary>
        internal static bool Same(object a, object b) =>
            IsNumber(a) && IsNumber(b)
                ? Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) -
                           Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 0.0001
                : Equals(a, b);

        /// <summary>
        /// Other numeric types such as decimal or short fail this test, so they are compared with
        /// Equals and inserted at the front.
        /// </summary>
        private static bool IsNumber(object v) => v is float || v is double || v is int || v is long;
    }
}
