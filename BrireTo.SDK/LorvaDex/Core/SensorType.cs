namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The accelerometer a vibration meter is set up for, as the meter's setting code.
    /// </summary>
    public enum SensorType
    {
    }
}
