/*
 * Converts between spreadsheet column letters and zero-based column numbers in bijective base 26,
 * where A is 0 and AA follows Z.
 */
using System;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class SpreadsheetHelpers
    {

        private const int ColumnBase = 26;
        private const int DigitMax = 7; // ceil(log26(Int32.Max))
        private const string Digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static int ConvertColumnLetterToNumber(string colLetters)
        {
            int retVal = 0;

            colLetters = colLetters.ToUpper();

            foreach (char colLetter in colLetters)
            {
                // The input is upper-cased first and each letter counts A as 1. For example, AB
                // gives 1, then 26*1+2=28, which is returned as 27.
                int digitVal = (int)colLetter - 65 + 1;
                retVal = (ColumnBase * retVal) + digitVal;
            }

            return retVal - 1; //to maintain 0 based arrays.... kinda.
        }

        public static string ConvertColumnNumberToLetters(int colNumber)
        {
            return IndexToColumn(colNumber);
        }

        private static string IndexToColumn(int index)
        {
            // Shifts to one-based, so -1 and anything lower throws. Example: 26 becomes 27; the
            // loop takes (27-1)%26=0 for A, leaves 1, then (1-1)%26=0 for a second A, giving AA.
            index += 1;

            if (index <= 0) throw new IndexOutOfRangeException("IndexToColumn() only works with positive numbers.");
            if (index <= ColumnBase) return Digits[index - 1].ToString();

            var sb = new StringBuilder().Append(' ', DigitMax);
            var current = index;
            var offset = DigitMax;

            while (current > 0)
            {
                sb[--offset] = Digits[--current % ColumnBase];
                current /= ColumnBase;
            }

            return sb.ToString(offset, DigitMax - offset);
        }
    }
}
