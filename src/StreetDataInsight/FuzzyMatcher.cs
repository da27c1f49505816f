using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace StreetDataInsight
{
    /// <summary>
    /// Tolerant text matching for Autocomplete: compares case-, space- and accent-insensitive forms.
    /// </summary>
    public static class FuzzyMatcher
    {
        /// <summary>
        /// Items matching the query, best first: equal, then starting with it, then containing it (earlier first),
        /// then holding its letters in order (tighter first). An empty query matches every item, in list order.
        /// </summary>
        public static List<string> Filter(string query, List<string> items)
        {
            if (items == null) return new List<string>();
            string q = Normalize(query);
            if (q.Length == 0) return new List<string>(items);

            var matches = new List<(int tier, int detail, int index)>();
            for (int i = 0; i < items.Count; i++)
            {
                string n = Normalize(items[i]);
                int pos = n.IndexOf(q, System.StringComparison.Ordinal);
                if (n == q) matches.Add((0, 0, i));
                else if (pos == 0) matches.Add((1, n.Length, i));
                else if (pos > 0) matches.Add((2, pos, i));
                else if (SubsequenceSpan(q, n, out int span)) matches.Add((3, span, i));
            }
            return matches.OrderBy(m => m.tier).ThenBy(m => m.detail).ThenBy(m => m.index).Select(m => items[m.index]).ToList();
        }

        /// <summary>
        /// Lower-case form without spaces or accents.
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text.Normalize(NormalizationForm.FormD))
            {
                if (char.IsWhiteSpace(ch) || CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        // Shortest stretch of the text that holds the query's letters in order (found greedily from each start).
        private static bool SubsequenceSpan(string query, string text, out int span)
        {
            span = int.MaxValue;
            for (int start = text.IndexOf(query[0]); start >= 0; start = text.IndexOf(query[0], start + 1))
            {
                int k = 1, j = start + 1;
                for (; j < text.Length && k < query.Length; j++)
                    if (text[j] == query[k]) k++;
                if (k == query.Length) span = System.Math.Min(span, j - start);
            }
            return span != int.MaxValue;
        }
    }
}
