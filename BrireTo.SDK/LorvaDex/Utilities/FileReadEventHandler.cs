namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Handler signature for events that pass FileReadEventArgs.
    /// </summary>
    public delegate void FileReadEventHandler(object sender, FileReadEventArgs e);
}
