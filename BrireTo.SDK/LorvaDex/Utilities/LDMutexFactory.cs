/*
 * Creates a mutex that is named on Windows, where the name lets processes share it, and unnamed on
 * other systems.
 */
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDMutexFactory
    {
        public static Mutex GetMutex(bool initiallyOwned, string name, out bool created)
        {
            Mutex result;

            if (OSHelpers.IsWindows())
            {
                result = new Mutex(initiallyOwned, name, out bool createdPrivate);
                created = createdPrivate;
            }
            else
            {
                result = new Mutex(initiallyOwned);
                // An unnamed mutex is always new, so created is reported as true.
                created = true;
            }
            return result;
        }
    }
}
