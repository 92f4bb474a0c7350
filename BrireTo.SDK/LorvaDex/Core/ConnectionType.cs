namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The kind of link a meter was found on; its number is part of a connection key.
    /// </summary>
    public enum ConnectionType
    {
    }
}
