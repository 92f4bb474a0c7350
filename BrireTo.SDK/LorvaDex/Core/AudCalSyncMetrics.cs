namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Rows a sync added and updated on each side.
    /// </summary>
    public class AudCalSyncMetrics
    {
        public int AddedOnPC { get; set; }
        public int UpdatedOnPC { get; set; }
        public int AddedOnOther { get; set; }
        public int UpdatedOnOther { get; set; }
    }
}
