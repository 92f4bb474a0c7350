using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.ZennoFenStd
{
    /// <summary>
    /// A firmware version that an agency approved for a meter type.
    /// </summary>
    public struct AgencyFirmware_t
    {
        public string Version;
        public MeterType MeterType;
        public Agency Agency;
    }
}
