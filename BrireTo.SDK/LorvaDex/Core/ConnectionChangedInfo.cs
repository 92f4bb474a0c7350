using System.Collections.Concurrent;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// ConnectionChangedInfo holds information about changes to the Current connection
    /// </summary>
    public class ConnectionChangedInfo
    {
        /// <summary>
        /// Current and Previous may refer to the same connection, or either may be null.
        /// </summary>
        public ILDConnection Current { get; set; }
        public ILDConnection Previous { get; set; }
    }
}
