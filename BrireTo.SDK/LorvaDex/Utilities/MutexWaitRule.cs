namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// How a caller that finds the mutex held waits for it.
    /// </summary>
    public enum MutexWaitRule
    {
        /// <summary>Waits until the lock is acquired.</summary>
        Always,
        /// <summary>Waits only when nobody else is waiting; otherwise gives up at once.</summary>
        NextInLine
    }
}
