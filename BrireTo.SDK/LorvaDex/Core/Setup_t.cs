using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The setup section at the start of each 2560-byte record of a vibration meter file, in the
    /// order the translator reads it. The record's time history starts after it, at byte 56
    /// (HvmTranslator.SetupSize), which is the size given here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 56), Serializable]
    public struct Setup_t
    {
        public byte startOfRecord;      // record marker: '4' (52), or '5' (53) when every later offset is one byte further
        public byte mode;               // OperatingMode
        public byte averaging;          // IntervalTimeEnum
        public byte gainX;              // AxisGain
        public byte gainY;
        public byte gainZ;
        public byte storeTimeHour;
        public byte storeTimeMinute;
        public byte sensor;             // SensorType
        public byte integration;        // IntMethod
        public byte selectedUnits;      // HvmUnits
        public byte dbReference;        // ReferenceLevel
        public UInt16 sumX;             // axis sum factor in hundredths
        public UInt16 sumY;
        public UInt16 sumZ;
        public byte weightX;            // Weighting
        public byte weightY;
        public byte weightZ;
        public byte acDcOutX;           // AcDcOut
        public byte acDcOutY;
        public byte acDcOutZ;
        public byte autostore;          // AutoStoreMode
        public byte storepeak;          // StorePeakEn
        public UInt16 sensitivityMantX; // sensitivity in g is mantissa / 1000 * 10^exponent
        public UInt16 sensitivityMantY;
        public UInt16 sensitivityMantZ;
        public byte sensitivityExpX;    // exponent as a signed byte
        public byte sensitivityExpY;
        public byte sensitivityExpZ;
        public byte exposureReference;  // ExposureRef
    }
}
