namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The units a vibration meter record shows its levels in, stored as a byte of Setup_t.
    /// </summary>
    public enum HvmUnits
    {
        M_PerSecSq,
        Cm_PerSecSq,
        Ft_PerSecSq,
        Inch_PerSecSq,
        g,
        dB
    }
}
