using GalaSoft.MvvmLight.Ioc;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class SimpleIocExtensions
    {
        /// <summary>
        /// The registered instance of T, if T is registered.
        /// </summary>
        public static bool TryGetInstance<T>(this SimpleIoc ioc, out T instance) where T : class
        {
            instance = ioc.IsRegistered<T>() ? ioc.GetInstance<T>() : null;
            return instance != null;
        }
    }
}
