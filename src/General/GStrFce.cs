using System;

namespace Telvovio.General
{
    public static class GStrFce
    {
        public static string ReplaceText(string a_text, string a_old, string a_new)
        {
            return a_text.Replace(a_old, a_new);
        }

        /// <summary>
        /// The text after the first marker; empty where there is none.
        /// </summary>
        public static string CutFrom(string a_text, string a_marker, bool a_ignore_case)
        {
            return CutFrom(a_text, a_text, a_marker, a_ignore_case);
        }

        /// <summary>
        /// The marker is looked for in a_text_to_search (such as a lowercased copy) and a_text is cut at its place.
        /// </summary>
        public static string CutFrom(string a_text, string a_text_to_search, string a_marker, bool a_ignore_case)
        {
            int v_index = a_text_to_search.IndexOf(a_marker, Comparison(a_ignore_case));
            if (v_index < 0)
                return "";
            return a_text.Substring(v_index + a_marker.Length);
        }

        /// <summary>
        /// The part of a_text before the marker's first place in a_text_to_search; the whole text where that place lies past its end.
        /// </summary>
        public static string CutTo(string a_text, string a_text_to_search, string a_marker, bool a_ignore_case)
        {
            int v_index = a_text_to_search.IndexOf(a_marker, Comparison(a_ignore_case));
            if (v_index < 0 || v_index >= a_text.Length)
                return a_text;
            return a_text.Substring(0, v_index);
        }

        /// <summary>
        /// The text between a_from and the next a_to after it; empty where either is missing.
        /// </summary>
        public static string CutFromTo(string a_text, string a_from, string a_to, bool a_ignore_case)
        {
            int v_start = a_text.IndexOf(a_from, Comparison(a_ignore_case));
            if (v_start < 0)
                return "";
            v_start += a_from.Length;
            int v_end = a_text.IndexOf(a_to, v_start, Comparison(a_ignore_case));
            if (v_end < 0)
                return "";
            return a_text.Substring(v_start, v_end - v_start);
        }

        public static int CountExist(string a_text, string a_part)
        {
            int v_count = 0;
            for (int v_index = a_text.IndexOf(a_part, StringComparison.Ordinal); v_index >= 0; v_index = a_text.IndexOf(a_part, v_index + a_part.Length, StringComparison.Ordinal))
                v_count++;
            return v_count;
        }

        private static StringComparison Comparison(bool a_ignore_case)
        {
            return a_ignore_case ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }
    }
}
