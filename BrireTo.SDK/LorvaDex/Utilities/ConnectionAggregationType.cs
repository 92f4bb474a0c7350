namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// What happened to a meter's connection: one found, one lost, or one replaced by another.
    /// </summary>
    public enum ConnectionAggregationType
    {
        FoundConnection,
        LostConnection,
        ChangeConnection
    }
}
