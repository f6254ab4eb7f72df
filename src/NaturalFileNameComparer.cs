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
    internal sealed class NaturalFileNameComparer : IComparer<string>
    {
        public static readonly NaturalFileNameComparer Instance = new();

        private NaturalFileNameComparer()
        {
        }

        public int Compare(string? x, string? y)
        {
            string nameX = x == null ? "" : Path.GetFileNameWithoutExtension(x);
            string nameY = y == null ? "" : Path.GetFileNameWithoutExtension(y);
            int positionX = 0;
            int positionY = 0;
            while (true)
            {
                int digitsX = FindDigit(nameX, positionX);
                int digitsY = FindDigit(nameY, positionY);
                // Digit runs must begin at the same distance from the current positions in both
                // names, so "a10" against "ab2" falls back to a text comparison of everything from
                // the current positions, while "a01_b2" against "a1_b10" goes on to compare 2 and 10.
                if (digitsX < 0 || digitsY < 0 || digitsX - positionX != digitsY - positionY)
                {
                    // The length is the longer remainder, and string.Compare stops at the end of
                    // the shorter string, so a name that is a prefix of the other sorts first.
                    return string.Compare(nameX, positionX, nameY, positionY, Math.Max(nameX.Length - positionX, nameY.Length - positionY), StringComparison.CurrentCultureIgnoreCase);
                }
                int textOrder = 0;
                if (digitsX > positionX)
                {
                    textOrder = string.Compare(nameX, positionX, nameY, positionY, digitsX - positionX, StringComparison.CurrentCultureIgnoreCase);
                }
                if (textOrder != 0)
                {
                    return textOrder;
                }
                int digitsEndX = FindNonDigit(nameX, digitsX + 1);
                int digitsEndY = FindNonDigit(nameY, digitsY + 1);
                if (digitsEndX < 0)
                {
                    digitsEndX = nameX.Length;
                }
                if (digitsEndY < 0)
                {
                    digitsEndY = nameY.Length;
                }
                // A run too long to fit in a long fails to parse, and the names are then compared
                // as text from the start of the digit runs.
                if (!long.TryParse(nameX.Substring(digitsX, digitsEndX - digitsX), out var valueX) || !long.TryParse(nameY.Substring(digitsY, digitsEndY - digitsY), out var valueY))
                {
                    return string.Compare(nameX, digitsX, nameY, digitsY, Math.Max(nameX.Length - digitsX, nameY.Length - digitsY), StringComparison.CurrentCultureIgnoreCase);
                }
                // "007" and "7" compare equal here and the loop moves past both runs, so leading
                // zeros do not change the order.
                int valueOrder = valueX.CompareTo(valueY);
                if (valueOrder != 0)
                {
                    return valueOrder;
                }
                positionX = digitsEndX;
                positionY = digitsEndY;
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
