using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Static paths under the program-data folder for callers that cannot take an IPathProvider:
    /// each call goes through the IPathProvider registered in SimpleIoc.
    /// </summary>
    public static class GetPathProgData
    {
        /// <summary>
        /// The file in this process's log folder, which is created when missing.
        /// </summary>
        public static string Logs(string fileName)
        {
            return SimpleIoc.Default.GetInstance<IPathProvider>().Logs(fileName);
        }
    }
}
