/*
 * Orders TimeHistoryRecord entries by timestamp, with nulls first and an optional tie-break on one
 * float column.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SlmTimeHistTimeStampComparer : IComparer<TimeHistoryRecord>
    {
        public int TmsIndex { get; }
        public int TmsValue { get; }

        public SlmTimeHistTimeStampComparer(int tmsIndex, int tmsValue)
        {
            TmsIndex = tmsIndex;
            TmsValue = tmsValue;
        }

        public int Compare(TimeHistoryRecord search, TimeHistoryRecord item)
        {
            int retVal = 0;

            if (search == null)
            {
                if (item == null)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = -1;
                }
            }
            else if (item == null)
            {
                retVal = 1;
            }
            else
            {
                long ts = search.TimeStamp;
                int compareResult = ts.CompareTo(item.TimeStamp);

                // On equal timestamps with a non-negative TmsIndex, the fixed TmsValue is compared
                // with item's column truncated to int. search's own column is not read, so the
                // result depends on argument order. Example: TmsIndex 2, TmsValue 5 and
                // item.THFloatVals[2] of 7.9 compare 5 against 7, a negative result.
                if(compareResult == 0 && TmsIndex >= 0)
                {
                    compareResult = TmsValue.CompareTo((int)item.THFloatVals[TmsIndex]);
                }

                retVal = compareResult;
            }

            return retVal;
        }
    }
}
