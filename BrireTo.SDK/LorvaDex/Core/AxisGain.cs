namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The input gain of one axis of a vibration meter, as the meter's setting code.
    /// </summary>
    public enum AxisGain
    {
    }
}
