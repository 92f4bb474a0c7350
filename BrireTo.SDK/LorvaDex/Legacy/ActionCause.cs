using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Cause of a session log entry, held in the low byte of SessionLog_t.flags.
    /// </summary>
    public enum ActionCause
    {
        ActionCal = 1,
        ActionCalChange = 2
    }
}
