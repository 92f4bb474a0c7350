namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Outcome of an AudCal database call. Success is 0.
    /// </summary>
    public enum AudCalErrorCode
    {
        Success = 0,
        /// <summary>
        /// The query worked but returned no rows.
        /// </summary>
        NoData,
        /// <summary>
        /// The two databases have different schema versions.
        /// </summary>
        VersionMismatch,
        Error
    }
}
