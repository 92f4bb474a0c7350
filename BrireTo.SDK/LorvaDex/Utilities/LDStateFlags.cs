/*
 * Holds one process-wide flag, initially false, for whether any meter is upgrading.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class LDStateFlags
    {
        public static bool IsAnyMeterUpgrading { get; set; } = false;
    }
}
