namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Handler signature for events that pass FileEventArgs.
    /// </summary>
    public delegate void FileEventHandler(object sender, FileEventArgs e);
}
