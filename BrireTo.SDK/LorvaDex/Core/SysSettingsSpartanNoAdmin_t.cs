using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Version 2 system settings: SysSettingsSpartanV3_t without AdminPass and AdminFlags. Every field
    /// has the same name and type as in SysSettingsSpartan_t, which the by-name conversion needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct SysSettingsSpartanNoAdmin_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string UserDefinedName;
        public DateFormatSpartan_t DateFormat;
        public float NoiseLevel;                // a noise threshold in dB - levels below this value will not be recorded.
        public float dBReference;               // The reference level in dB
        public Language Language;               // The language for the UI and the templates.
        public DecimalFormat DecimalChar;       // decimal or comma
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string BLEAuthKey;
        public float CalLevel;
    }
}
