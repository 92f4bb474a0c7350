/*
 * Orders TimeHistoryEntry_t values with nulls first, then by Timestamp. On equal timestamps it
 * compares Tms.Value cast to int, so two entries whose Tms values cast to the same int compare as
 * equal.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SpartanTimeHistTimeStampComparer : IComparer<TimeHistoryEntry_t>
    {
        public int Compare(TimeHistoryEntry_t x, TimeHistoryEntry_t y)
        {
            int retVal = 0;

            if (x == null)
            {
                if (y == null)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = -1;
                }
            }
            else if (y == null)
            {
                retVal = 1;
            }
            else
            {
                UInt32 ts = x.Timestamp;
                int compareResult = ts.CompareTo(y.Timestamp);

                if(compareResult == 0)
                {
                    int tms = (int)x.Tms.Value;
                    compareResult = tms.CompareTo((int)y.Tms.Value);
                }

                retVal = compareResult;
            }

            return retVal;
        }
    }
}
