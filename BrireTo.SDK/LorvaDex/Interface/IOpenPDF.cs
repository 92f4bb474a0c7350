namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The caller's PDF viewer.
    /// </summary>
    public interface IOpenPDF
    {
        void OpenPDF(string path);
    }
}
