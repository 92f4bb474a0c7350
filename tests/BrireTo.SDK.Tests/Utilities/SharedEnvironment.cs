using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;

namespace BrireTo.SDK.Tests.Utilities
{
    /// <summary>
    /// The one ILdEnvironment registered in SimpleIoc for the whole test run: LDEnvironmentLegacy
    /// reads the registration once, on first use, so every test that reaches it must share it.
    /// </summary>
    internal static class SharedEnvironment
    {
        private static readonly object s_lock = new object();
        private static LdEnvironment s_env;

        public static LdEnvironment Registered
        {
            get
            {
                lock (s_lock)
                {
                    if (s_env == null)
                    {
                        s_env = new LdEnvironment(new NoOpFileSystemHelper(), null,
                            new[] { "/opt/app/G4", "--connectionServerName", "SharedConn", "--disableSharedConn" });
                        SimpleIoc.Default.Register<ILdEnvironment>(() => s_env);
                    }
                    return s_env;
                }
            }
        }
    }
}
