namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The measurement mode of a vibration meter record, stored as a byte of Setup_t.
    /// </summary>
    public enum OperatingMode
    {
        HandArm,
        WholeBody
    }
}
