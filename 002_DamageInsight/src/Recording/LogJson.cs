using System.Globalization;
using System.Text;

namespace DamageInsight.Recording
{
    /// <summary>The JSON writing the mod's files and requests share (GearDoc reads them back).</summary>
    public static class LogJson
    {
        /// <summary>
        /// A JSON string literal, quotes included; null is written as "". Used as a method group,
        /// so it has no overloads.
        /// </summary>
        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters are written as \u escapes.
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
