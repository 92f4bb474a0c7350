using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run without awaiting it. A fault is handed to onException, or dropped when
        /// there is none, so it never reaches the thread pool.
        /// </summary>
        public static async void SafeFireAndForget(this Task task, bool continueOnCapturedContext = false, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);
            }
        }
    }
}
