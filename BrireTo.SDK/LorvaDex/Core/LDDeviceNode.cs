using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// A meter that the SDK can reach, known by its serial number and type.
    /// </summary>
    public class LDDeviceNode
    {
        public string SerialNumber { get; set; }

        public MeterType MeterType { get; set; }

        public LDDeviceNode(string serialNumber, MeterType type)
        {
            SerialNumber = serialNumber;
            MeterType = type;
        }
    }
}
