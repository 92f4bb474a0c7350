namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The reference of a vibration level in dB: 10^-5 or 10^-6 m/s² (scaled down by 10^-3 for each integration).
    /// </summary>
    public enum ReferenceLevel
    {
        R10e_5,
        R10e_6
    }
}
