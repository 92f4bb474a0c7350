namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The AC/DC output setting of one axis of a vibration meter, as the meter's setting code.
    /// </summary>
    public enum AcDcOut
    {
    }
}
