/*
 * Orders file paths by the file name alone, without directory or extension, so that runs of digits
 * compare by numeric value and the text between them compares case-insensitively under the current
 * culture. Compare walks both names in step. FindDigit and FindNonDigit mark where each digit run
 * starts and ends, and the loop continues past runs whose values are equal. The comparer holds no
 * state, so one shared instance serves every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PhraseLooper
{
    internal sealed class DecompNaturalFileNameComparer : IComparer<string>
    {
        public static readonly DecompNaturalFileNameComparer Instance = new();

        private DecompNaturalFileNameComparer()
        {
        }

        public int Compare(string? x, string? y)
        {
            string text = x == null ? "" : Path.GetFileNameWithoutExtension(x);
            string text2 = y == null ? "" : Path.GetFileNameWithoutExtension(y);
            int num = 0;
            int num2 = 0;
            while (true)
            {
                int num3 = FindDigit(text, num);
                int num4 = FindDigit(text2, num2);
                // Digit runs must begin at the same distance from the current positions in both
                // names, so "a10" against "ab2" falls back to a text comparison of everything from
                // the current positions, while "a01_b2" against "a1_b10" goes on to compare 2 and 10.
                if (num3 < 0 || num4 < 0 || num3 - num != num4 - num2)
                {
                    // The length is the longer remainder, and string.Compare stops at the end of
                    // the shorter string, so a name that is a prefix of the other sorts first.
                    return string.Compare(text, num, text2, num2, Math.Max(text.Length - num, text2.Length - num2), StringComparison.CurrentCultureIgnoreCase);
                }
                int num5 = 0;
                if (num3 > num)
                {
                    num5 = string.Compare(text, num, text2, num2, num3 - num, StringComparison.CurrentCultureIgnoreCase);
                }
                if (num5 != 0)
                {
                    return num5;
                }
                int num6 = FindNonDigit(text, num3 + 1);
                int num7 = FindNonDigit(text2, num4 + 1);
                if (num6 < 0)
                {
                    num6 = text.Length;
                }
                if (num7 < 0)
                {
                    num7 = text2.Length;
                }
                // A run too long to fit in a long fails to parse, and the names are then compared
                // as text from the start of the digit runs.
                if (!long.TryParse(text.Substring(num3, num6 - num3), out var result) || !long.TryParse(text2.Substring(num4, num7 - num4), out var result2))
                {
                    return string.Compare(text, num3, text2, num4, Math.Max(text.Length - num3, text2.Length - num4), StringComparison.CurrentCultureIgnoreCase);
                }
                // "007" and "7" compare equal here and the loop moves past both runs, so leading
                // zeros do not change the order.
                int num8 = result.CompareTo(result2);
                if (num8 != 0)
                {
                    return num8;
                }
                num = num6;
                num2 = num7;
            }
        }

        private static int FindDigit(string s, int start)
        {
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] >= '0' && s[i] <= '9')
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindNonDigit(string s, int start)
        {
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
