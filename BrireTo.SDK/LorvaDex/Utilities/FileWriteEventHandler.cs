namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Handler signature for events that pass FileWriteEventArgs.
    /// </summary>
    public delegate void FileWriteEventHandler(object sender, FileWriteEventArgs e);
}
