/*
 * Event data holding a position, size, failure flag, cause and message, all publicly settable.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class FileEventArgs : System.EventArgs
    {
        public long Position { get; set; }
        public long Size { get; set; }
        public bool Failed { get; set; }
        public FileEventCause Cause { get; set; }
        /// <summary>
        /// Starts as an empty string, so readers get no null unless one is assigned.
        /// </summary>
        public string Message { get; set; } = "";
    }
}
