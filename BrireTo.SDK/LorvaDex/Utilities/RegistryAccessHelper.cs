/*
 * Replaces the shared RegistryAccess instance with any given IPersistenceManager implementation.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class RegistryAccessHelper
    {
        public static void SetPersistenceManager(IPersistenceManager mgr)
        {
            RegistryAccess.Instance = mgr;
        }
    }
}
