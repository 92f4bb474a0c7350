/*
 * Transducer and calibration values in declaration order for byte conversion. The transducer
 * fields use set_ wrapper types and the four calibration values are plain floats.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The system block: transducer and calibration settings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct SystemSettings_t : ISupportByteArrayConversion
    {
        public set_Enum XducerEnable;
        public set_Enum XducerUnits;
        public set_String XducerUnitsCustom;
        public set_Float XducerSensitivity;
        /// <summary>
        /// The calibration values are stored as bare floats, with no set_ wrapper.
        /// </summary>
        public float VoltageCalibration;
        public float RangeCalibration;
        public float ObaLowRangeCalibration;
        public float GainCalibration;
    }
}
