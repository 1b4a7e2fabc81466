/*
 * Cuts a batch of SQL text down to its SELECT statements. It reads one character at a time and
 * tracks quotes, so a ';' inside a string literal or a backquoted name does not end a statement.
 */
using System;
using System.Text;

namespace tools
{
    public class SQLInjectionDetector
    {
        /// <summary>
        /// Splits the text into statements at each ';' outside quotes and keeps only those that
        /// start with SELECT, joined again with ';'.
        /// </summary>
        public static string RemoveNonSelectSentences(string sql)
        {
            if (sql == null) return null;
            StringBuilder kept = new StringBuilder();
            StringBuilder sentence = new StringBuilder();
            char quote = '\0';
            // The loop runs one step past the end and treats that step as a ';'. This flushes the
            // last statement the same way as the others, so "SELECT 1; DROP t" gives "SELECT 1".
            for (int i = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                if (quote != '\0')
                {
                    // Inside quotes, a backslash and the character after it are both copied, so an
                    // escaped quote does not close the string.
                    if (c == '\\' && i + 1 < sql.Length) { sentence.Append(c); c = sql[++i]; }
                    else if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    quote = c;
                }
                else if (c == ';')
                {
                    string s = sentence.ToString().Trim();
                    if (s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                    {
                        if (kept.Length > 0) kept.Append(";");
                        kept.Append(s);
                    }
                    sentence.Clear();
                    continue;
                }
                sentence.Append(c);
            }
            // Null input gives null, but text with no SELECT statement gives an empty string.
            return kept.ToString();
        }
    }
}
