using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class PathExtensions
    {
        /// <summary>
        /// Grants access to the file through the IFileSystemHelper registered in SimpleIoc; does
        /// nothing while none is registered.
        /// </summary>
        public static void GrantAccessToFile(this string path)
        {
            if (SimpleIoc.Default.TryGetInstance<IFileSystemHelper>(out var helper))
            {
                helper.GrantAccessToFile(path);
            }
        }

        /// <summary>
        /// True for a path that exists or can be created (see RegistryAccess.ValidatePath), and for
        /// an empty path when allowEmpty is set; notify sends the invalid-path message on failure.
        /// </summary>
        public static bool ValidateAsPath(this string path, bool allowEmpty, bool notify)
        {
            return (allowEmpty || !string.IsNullOrEmpty(path)) && RegistryAccess.ValidatePath(path, notify);
        }
    }
}
