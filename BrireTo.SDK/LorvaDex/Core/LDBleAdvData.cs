namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The advertisement payload a meter sends over Bluetooth LE.
    /// </summary>
    public class LDBleAdvData
    {
    }
}
