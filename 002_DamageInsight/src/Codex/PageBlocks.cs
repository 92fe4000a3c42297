using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The blocks of a Codex page's rich text: sections with an icon, lines, icon rows, tiles,
    /// bars and meters. Each block starts with an empty link, <c>&lt;link="pb:kind|arg"&gt;&lt;/link&gt;</c>,
    /// that the page draws its picture from; the text itself stays readable as it is. A section
    /// lasts until the next section or <see cref="Close"/>; a tile's and a meter's text end at
    /// <c>pb:end</c>, a meter's centre at <c>pb:meter-text</c>.
    /// </summary>
    public static class PageBlocks
    {
        /// <summary>A heading that opens a section, with its icon ("pix:trophy", "codex:&lt;id&gt;", "inscription:&lt;key&gt;").</summary>
        public static string Section(string title, string icon) =>
            Mark("section", icon) + "<size=115%><b>" + title + "</b></size>\n";

        /// <summary>Ends the section that is open, so what follows stands below it.</summary>
        public static string Close() => Mark("close", "");

        /// <summary>One line with a small icon in front ("" for none).</summary>
        public static string Line(string icon, string text) => Mark("line", icon) + text + "\n";

        /// <summary>A row of icons, each with the page it links to ("" for none).</summary>
        public static string Icons(IEnumerable<(string Icon, string Link)> icons) =>
            Mark("icons", string.Join(";", icons.Select(i => i.Icon + ">" + i.Link))) + "\n";

        /// <summary>A tile: an icon beside its text.</summary>
        public static string Tile(string icon, string text) => Mark("tile", icon) + text + Mark("end", "") + "\n";

        /// <summary>A bar filled by the fraction (0 to 1), with its label and the value written on it.</summary>
        public static string Bar(string label, string value, double fraction) =>
            Mark("bar", Fraction(fraction)) + label + "<pos=62%><b>" + value + "</b>\n";

        /// <summary>A round meter filled by the fraction (0 to 1), the centre's text in it and the text beside it.</summary>
        public static string Meter(string center, string text, double fraction) =>
            Mark("meter", Fraction(fraction)) + center + Mark("meter-text", "") + text + Mark("end", "") + "\n";

        private static string Mark(string kind, string arg) =>
            "<link=\"pb:" + kind + (string.IsNullOrEmpty(arg) ? "" : "|" + arg) + "\"></link>";

        /// <summary>A fraction past either end is drawn full or empty; one that is not a number, empty.</summary>
        private static string Fraction(double fraction) =>
            (double.IsNaN(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction))).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
