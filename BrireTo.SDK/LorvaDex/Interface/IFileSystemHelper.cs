namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Platform file-system services: what a mapped drive points to, and access grants on files.
    /// </summary>
    public interface IFileSystemHelper
    {
        string GetMappedDrivePath(string drive);

        void GrantAccessToFile(string path);
    }
}
