/*
 * Event data that reports progress as a message, a percentage and a count out of a total.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class ProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Percent { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }

        /// <summary>
        /// Omitted arguments leave Message null and the numbers zero. Percent is stored as given
        /// and is not derived from Count and Total.
        /// </summary>
        public ProgressEventArgs(string msg = null, int percent = 0, int count = 0, int total = 0)
        {
            this.Message = msg;
            this.Percent = percent;
            this.Count = count;
            this.Total = total;
        }
    }
}
