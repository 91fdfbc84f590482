/*
 * Case-insensitive test of whether one path lies at or under another. Both paths are normalized to
 * full paths with backslashes and a trailing separator, and then compared by prefix.
 */
using System;
using System.IO;

namespace Taxation.Gateway.Agent.RequestHandling.File
{
    public static class PathComparer
    {
        public static bool IsSubPathOf(this string? path, string? baseDirPath)
        {
            if (path == null || baseDirPath == null)
            {
                return false;
            }
            // The trailing separator keeps siblings apart: C:\data2 becomes C:\data2\, which does
            // not start with C:\data\, while C:\data itself still matches. GetFullPath also folds
            // "..", so C:\data\..\etc is compared as C:\etc\.
            string formattedPath = Path.GetFullPath(path.Replace('/', '\\').WithEnding("\\"));
            string formattedDir = Path.GetFullPath(baseDirPath.Replace('/', '\\').WithEnding("\\"));
            return formattedPath.StartsWith(formattedDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries appending the last 0, 1, 2 and so on characters of ending, and keeps the first
        /// result that ends with it. So "ab" with "bc" becomes "abc", and "x\" with "\" stays "x\".
        /// </summary>
        private static string WithEnding(this string? str, string ending)
        {
            if (str == null)
            {
                return ending;
            }


            // special case is ensure one char is kept. Also useful for very simple substring comparisons
            for (int i = 0; i <= ending.Length; i++)
            {
                string end = str + Right(ending, i);
                if (end.EndsWith(ending))
                {
                    return end;
                }
            }

            return str;
        }

        private static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), length, "Length is less than zero");
            }

            return length >= value.Length ? value : value[^length..];
        }
    }
}
