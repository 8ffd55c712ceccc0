using System;

namespace SWBase.NET
{
    /// <summary>
    /// String helpers, usable as static calls and as extension methods on string.
    /// </summary>
    public static class SWUtil
    {
        /// <summary>
        /// Gives the text after the first <paramref name="from"/>, up to the next <paramref name="to"/>
        /// where to is not empty (the rest where it is not found). Empty when from is absent.
        /// Example: getStrFrom("temp([1]);", "temp(", "") gives "[1]);".
        /// </summary>
        public static string getStrFrom(this string s, string from, string to)
        {
            string retval = "";
            if (String.IsNullOrEmpty(s)) return retval;
            int start = s.IndexOf(from ?? "", StringComparison.Ordinal);
            if (start < 0) return retval;
            retval = s.Substring(start + (from ?? "").Length);
            if (!String.IsNullOrEmpty(to))
            {
                int end = retval.IndexOf(to, StringComparison.Ordinal);
                if (end >= 0) retval = retval.Substring(0, end);
            }
            return retval;
        }

        /// <summary>
        /// The number in s, or def when s is no number.
        /// </summary>
        public static int strToIntDef(this string s, int def)
        {
            int retval;
            if (!Int32.TryParse((s ?? "").Trim(), out retval)) retval = def;
            return retval;
        }

        /// <summary>
        /// True for yes-like values: 1, y, yes, j, ja, t, true (any case).
        /// </summary>
        public static bool isStrYes(this string s)
        {
            switch ((s ?? "").Trim().ToLower())
            {
                case "1":
                case "y":
                case "yes":
                case "j":
                case "ja":
                case "t":
                case "true":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first len characters (all of s when it is shorter, empty for len below 1).
        /// </summary>
        public static string Left(this string s, int len)
        {
            if (String.IsNullOrEmpty(s) || len <= 0) return "";
            return len >= s.Length ? s : s.Substring(0, len);
        }

        /// <summary>
        /// The last len characters (all of s when it is shorter, empty for len below 1).
        /// </summary>
        public static string Right(this string s, int len)
        {
            if (String.IsNullOrEmpty(s) || len <= 0) return "";
            return len >= s.Length ? s : s.Substring(s.Length - len);
        }
    }
}
