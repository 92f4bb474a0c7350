using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Result of a lock attempt. Disposing an acquired lock releases it.
    /// </summary>
    public interface ILock : IDisposable
    {
        bool Acquired { get; }
    }
}
