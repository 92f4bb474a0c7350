namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The auto-store setting of a vibration meter, as the meter's setting code.
    /// </summary>
    public enum AutoStoreMode
    {
    }
}
