using System;
using System.Collections.Generic;

namespace ELREVEL
{
    /// <summary>
    /// Word helpers: a word is a run of characters between white space, counted from 1.
    /// </summary>
    public static class ss
    {
        private static string[] words(string s)
        {
            return (s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Returns the first word; rest gets the trimmed text that follows it.</summary>
        public static string gwe1st(string s, ref string rest)
        {
            string t = (s ?? "").Trim();
            int end = 0;
            while (end < t.Length && !char.IsWhiteSpace(t[end])) end++;
            rest = t.Substring(end).Trim();
            return t.Substring(0, end);
        }

        /// <summary>The n-th word counting from 1, "" past the end.</summary>
        public static string gwe(string s, int n)
        {
            string[] w = words(s);
            return (n >= 1 && n <= w.Length) ? w[n - 1] : "";
        }

        public static int gweLength(string s)
        {
            return words(s).Length;
        }

        /// <summary>The words as exactly n items, padded with ""; n = -1 gives all words.</summary>
        public static List<string> newListFromWE(string s, int n)
        {
            var list = new List<string>(words(s));
            if (n < 0) return list;
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            while (list.Count < n) list.Add("");
            return list;
        }

        public static string newStringFromList(List<string> list, string sep)
        {
            return string.Join(sep, list);
        }
    }

    /// <summary>
    /// Number helpers for building command text.
    /// </summary>
    public static class md
    {
        private static readonly Random random = new Random();

        /// <summary>The leading whole number of s, 0 when it has none.</summary>
        public static int atoi(string s)
        {
            string t = (s ?? "").Trim();
            int end = 0;
            while (end < t.Length && t[end] >= '0' && t[end] <= '9') end++;
            return end == 0 ? 0 : int.Parse(t.Substring(0, end));
        }

        /// <summary>Two upper-case hex digits, e.g. 12 gives "0C".</summary>
        public static string FormatInt2HexByte(int n)
        {
            return n.ToString("X2");
        }

        public static string FormatIntTo3Chars(int n)
        {
            return n.ToString("D3");
        }

        public static string FormatIntTo2Chars(int n)
        {
            return n.ToString("D2");
        }

        public static bool isDigitalBegins(string s)
        {
            return !string.IsNullOrEmpty(s) && char.IsDigit(s[0]);
        }

        /// <summary>A random number from min to max, both ends included.</summary>
        public static int GetRandomInt(int min, int max)
        {
            lock (random) return random.Next(min, max + 1);
        }
    }
}
