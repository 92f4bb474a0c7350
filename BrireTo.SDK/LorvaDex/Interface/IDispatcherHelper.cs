using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Runs work on the caller's UI thread: at once when already on it, otherwise queued to it.
    /// </summary>
    public interface IDispatcherHelper
    {
        Task<T> CheckBeginInvokeOnUi<T>(Func<T> func);
        Task CheckBeginInvokeOnUi(Action action);
    }
}
