namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The daily exposure reference value A(8) in m/s² that exposure times and points are measured against; an unlisted value stands for 2.8.
    /// </summary>
    public enum ExposureRef
    {
        R2_5,
        R4_0,
        R5_0
    }
}
