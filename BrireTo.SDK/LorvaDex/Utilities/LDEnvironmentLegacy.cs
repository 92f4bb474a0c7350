using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Static wrapper over the ILdEnvironment registered in SimpleIoc, for callers that cannot take
    /// it as a dependency.
    /// </summary>
    public static class LDEnvironmentLegacy
    {
        private static ILdEnvironment s_instance;

        /// <summary>
        /// Resolved once, the first time any member is used; ILdEnvironment must be registered by
        /// then, and later registrations are never seen.
        /// </summary>
        static LDEnvironmentLegacy()
        {
            s_instance = SimpleIoc.Default.GetInstance<ILdEnvironment>();
        }


        public static bool Debug => s_instance.Debug;
        
        public static string ConnectionServiceName => s_instance.ConnectionServiceName;
        public static string AutomationServiceName => s_instance.AutomationServiceName;

        public static bool FinalizeInstall => s_instance.FinalizeInstall;
        public static bool ShowRecalcSection => s_instance.ShowRecalcSection;
        public static uint FileUploadRetries => s_instance.FileUploadRetries;
        public static uint FileUploadBlockSize => s_instance.FileUploadBlockSize;
        public static string[] CommandLineArgs => s_instance.CommandLineArgs;
        public static bool InManufacturing => s_instance.InManufacturing;
        

        /// <summary>
        /// This is used to skip the prebooted check because we updated the device
        /// for the preboot, and so now we're not in prebooted mode. (8034)
        /// </summary>
        public static bool SkipPreBoot => s_instance.SkipPreBoot;

        /// <summary>
        /// Changes whether or not the connection service is trying to autostart.
        /// </summary>
        public static ServiceToggle EnableConnService => s_instance.EnableConnService;
        /// <summary>
        /// Changes whether or not the automation service is trying to autostart.
        /// </summary>
        public static ServiceToggle EnableAutomationService => s_instance.EnableAutomationService;
        /// <summary>
        /// Changes to the drive mapping in the path if it exists.
        /// </summary>
        /// <param name="path">The path to search and replace.</param>
        /// <returns>A new string of the path with the mapped drive replaced with the actual drive location. Returns the passed path if no change could be performed.</returns>
        public static string ConvertMappedDrivePaths(string path)
        {
            return s_instance.ConvertMappedDrivePaths(path);
        }
    }
}
