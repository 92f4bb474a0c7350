namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The folders of the SDK's files.
    /// </summary>
    public interface IPathProvider
    {
        string GetPathToMeterData();
    }
}
