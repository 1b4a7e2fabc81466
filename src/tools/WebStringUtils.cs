/*
 * Two escaping helpers for text placed in XML or JSON output; both return an empty string for
 * null.
 */
using System;
using System.Text;

namespace tools
{
    public class WebStringUtils
    {
        /// <summary>
        /// Escapes text for XML content and attribute values.
        /// </summary>
        public static string XMLEncode(string text)
        {
            if (text == null) return string.Empty;
            // '&' is replaced first so that the entities added by the later replacements are not
            // escaped again. For example, "<" becomes "&lt;", not "&amp;lt;".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Escapes text to sit inside a JSON double-quoted string.
        /// </summary>
        public static string JSONEnquote(string text)
        {
            if (text == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
