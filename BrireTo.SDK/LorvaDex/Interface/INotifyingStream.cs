using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A stream that tells when it is closed.
    /// </summary>
    public interface INotifyingStream
    {
        event FileEventHandler NotifyClose;
    }
}
