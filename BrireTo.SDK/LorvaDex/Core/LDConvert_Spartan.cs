using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.Schema;
using System.Reflection;
using Newtonsoft.Json;

using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SpartanConvert: LDConvert
    {
        public static string StrToMinMaxSelect_t(string enumItemStr)
        {
            bool missing = false;
            string errMessage = "Invalid value received for 'StrToMinMaxSelect_t()'" + Environment.NewLine + enumItemStr;
            string retStr = string.Empty;
            MinMaxSelect_t value;

            // Enum.TryParse also accepts numeric text, so "99" parses to an undefined value and
            // falls to the default branch. A null argument throws NullReferenceException at
            // ToString() before any parsing happens.
            if (Enum.TryParse(enumItemStr.ToString(), out value))
            {
                switch (value)
                {
                    case MinMaxSelect_t.MIN_AND_MAX:
                        retStr = MinMaxSelect_t.MIN_AND_MAX.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MIN_ONLY:
                        retStr = MinMaxSelect_t.MIN_ONLY.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MAX_ONLY:
                        retStr = MinMaxSelect_t.MAX_ONLY.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MIN_MAX_OFF:
                        retStr = MinMaxSelect_t.MIN_MAX_OFF.GetLocalizedDisplayString();
                        break;
                    default:
                        missing = true;
                        break;
                }
            }
            else
            {
                missing = true;
            }

            // "---" is assigned but never returned, because every invalid input ends in an
            // ArgumentException after the message is written to the console.
            if (missing)
            {
                retStr = "---";
                Console.WriteLine(errMessage);
                throw (new ArgumentException(errMessage, "StrToMinMaxSelect_t()"));
            }

            return retStr;
        }

        /// <summary>
        /// Any period not listed here, including undefined numeric values, maps to 1 second.
        /// </summary>
        public static float TimeHistPeriodEnumToSeconds(DosTimeHistPeriod_t periodEnum)
        {
            float retVal = 1.0f;
            switch (periodEnum)
            {
                case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                    retVal = 1;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                    retVal = 5;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                    retVal = 15;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                    retVal = 30;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                    retVal = 60;
                    break;
            }
            return retVal;
        }
        public static string StrToDosTimeHistPeriod_t(string enumItemStr)
        {
            bool missing = false;
            string errMessage = "Invalid value received for 'StrToDosTimeHistPeriod_t()'" + Environment.NewLine + enumItemStr;
            string retStr = string.Empty;
            DosTimeHistPeriod_t value;

            // As above, numeric text parses too, and values without a case are rejected. Null
            // input throws NullReferenceException.
            if (Enum.TryParse(enumItemStr.ToString(), out value))
            {
                switch (value)
                {
                    case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                        retStr = DosTimeHistPeriod_t.DTH_PERIOD_1S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                        retStr = DosTimeHistPeriod_t.DTH_PERIOD_5S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                        retStr = DosTimeHistPeriod_t.DTH_PERIOD_15S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                        retStr = DosTimeHistPeriod_t.DTH_PERIOD_30S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                        retStr = DosTimeHistPeriod_t.DTH_PERIOD_60S.GetLocalizedDisplayString();
                        break;
                    default:
                        retStr = "---";
                        Console.WriteLine(errMessage);
                        missing = true;
                        break;
                }
            }
            else
            {
                retStr = "---";
                Console.WriteLine(errMessage);
                missing = true;
            }

            // Every invalid input throws, so the "---" text set above never reaches the caller.
            if (missing)
            {
                throw (new ArgumentException(errMessage, "StrToDosTimeHistPeriod_t()"));
            }

            return retStr;
        }
    }

    /// <summary>
    /// Sequential layout means field order and sizes must match the stored binary record exactly.
    /// Reordering or adding fields changes every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct FileInfoHeaderSpartan_t: ISupportByteArrayConversion
    {
        /// <summary>
        /// ByValTStr with SizeConst 16 reserves 16 bytes, and one of them holds the terminator, so
        /// at most 15 characters survive marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        public int tag;     // The file type
        public int ver;     // The version of this file
        public int size;    // The size of this file, including both headers	
        public int crc;     // CRC-32 of entire file after crc entry to end

        public override string ToString()
        {
            // Stored tags carry an offset of 730000000, which is removed before the enum cast. For
            // example, a tag of 730000003 is shown as FileTagSpartan value 3.
            return string.Format("Name: {0}, {1} - version: {2}, size: {3}, crc: {4}",
                name, (FileTagSpartan)(tag - 730000000), ver, size, crc);
        }
    };

    /// <summary>
    /// The three ints make up the 12-byte block header that precedes the data. Their order is part
    /// of the binary format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct BlockHeaderSpartan_t: ISupportByteArrayConversion
    {
        public int starttag;    // The file type, values defined above
        public int ver;         // The version of this block
        public int length;      // The number of valid bytes in the block not including headers

        public override string ToString()
        {
            // The same 730000000 offset as in the file header is removed before the enum cast.
            return string.Format("{0} - version:{1}, length: {2}",
                (FileTagSpartan)(starttag - 730000000),
                ver, length);
        }
    };

    /// <summary>
    /// The footer follows the block data and must keep crc before endtag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct BlockFooterSpartan_t : ISupportByteArrayConversion
    {
        public int crc;         // CRC-32 of the block from the start tag to last byte of data
        public int endtag;      // The file type, values defined above, complemented from start tag

        public override string ToString()
        {
            // Subtracting -730000000 adds 730000000. An endtag of -730000003 is therefore shown as
            // FileTagSpartan value -730000000 + 730000000 - 3, which is -3.
            return string.Format("{0} - crc:{1}",
                (FileTagSpartan)(endtag - (-730000000)), crc);
        }
    };

    /// <summary>
    /// This is a 16-byte manifest record. Field order is fixed by the file layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ManifestEntrySpartan_t: ISupportByteArrayConversion
    {
        public int tag;           // The file type of the block
        public int startOffset;   // The offset from the beginning of the file
        public int length;        // The number of bytes including both headers
        public int number;        // The instance number of this block (FILE_TAG_LOG_FILE)


        public override string ToString()
        {
            // Manifest tags are cast without the 730000000 offset that the headers remove.
            return string.Format("{0} -@{1} {2} bytes", (FileTagSpartan)tag, startOffset, length);
        }
    };

    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ObaDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public DetectorTs_t[] oba;

        /// <summary>
        /// Only the first nine bins of the 48-bin source are kept. v.oba must hold at least nine
        /// entries, or the loop throws IndexOutOfRangeException.
        /// </summary>
        public static explicit operator ObaDataSpartan_t(ObaData48Bins_t v)
        {
            ObaDataSpartan_t retVal = new ObaDataSpartan_t();
            // The array length must equal SizeConst = 9 for marshalling to a byte array.
            retVal.oba = new DetectorTs_t[9];
            for (int i = 0; i < 9; i++)
            {
                retVal.oba[i] = v.oba[i];
            }

            return retVal;
        }
    };

    /// <summary>
    /// This is the current overall-data layout. Its field order defines the binary record, so new
    /// fields belong where the firmware places them, not wherever is convenient.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataSpartan_t : ISupportByteArrayConversion
    {
        // Detector overall data
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;
        public UInt32 overallFlags;
        public UInt32 startTime;
        public UInt32 stopTime;
        public UInt32 overallCount; // number of valid records in the measurement.
        public UInt32 pauseCount;
        public UInt32 overallMotionCount;   // detects motion - header may be blown
        public UInt32 overallBumpCount;     // detects bumping - meter bumped
        public UInt32 overloadCount;        // total number of overload events in this measurement
        public UInt32 overloadDuration;     // The total time that overload occurred - in seconds.
        public UInt32 startBattRunTimeEst;
        public UInt32 stopBattRunTimeEst;
        public UInt32 numThEntries;             // number of time history entries
        public UInt32 numMeasHistEntries;

        public PreampType preampType;       // Which type of preamp was connected during this measurement

        /// <summary>
        /// Fields are copied by name from v1. pauseCount, numThEntries, numMeasHistEntries and
        /// preampType do not exist in v1, so they stay zero or default. The copy goes through boxed
        /// objects so that SetValue changes the value that is returned.
        /// </summary>
        public static explicit operator OverallDataSpartan_t(OverallDataSpartanv1_t v)
        {
            OverallDataSpartan_t retVal = new OverallDataSpartan_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(OverallDataSpartanv1_t);
            Type type2 = typeof(OverallDataSpartan_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                type2.GetField(prop.Name).SetValue(boxedRetVal, prop.GetValue(boxedNew));
            }

            return (OverallDataSpartan_t)boxedRetVal;
        }
    };

    /// <summary>
    /// This is the older overall-data layout. It lacks pauseCount, the entry counts and preampType.
    /// The shared field names must stay identical to OverallDataSpartan_t, because conversion
    /// matches fields by name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverallDataSpartanv1_t : ISupportByteArrayConversion
    {
        // Detector overall data
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;
        public UInt32 overallFlags;
        public UInt32 startTime;
        public UInt32 stopTime;
        public UInt32 overallCount; // number of valid records in the measurement.
        public UInt32 overallMotionCount;   // detects motion - header may be blown
        public UInt32 overallBumpCount;     // detects bumping - meter bumped
        public UInt32 overloadCount;        // total number of overload events in this measurement
        public UInt32 overloadDuration;     // The total time that overload occurred - in seconds.
        public UInt32 startBattRunTimeEst;
        public UInt32 stopBattRunTimeEst;

        /// <summary>
        /// The downgrade iterates the v1 fields, so every field that only the newer layout has is
        /// discarded. The detectors and twa arrays are copied as references, not cloned.
        /// </summary>
        public static explicit operator OverallDataSpartanv1_t(OverallDataSpartan_t v)
        {
            OverallDataSpartanv1_t retVal = new OverallDataSpartanv1_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(OverallDataSpartanv1_t);
            Type type2 = typeof(OverallDataSpartan_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                prop.SetValue(boxedRetVal, field.GetValue(boxedNew));
            }

            return (OverallDataSpartanv1_t)boxedRetVal;
        }
    }


    /// <summary>
    /// Several instances may be placed on one enum field, each giving an alternate value,
    /// visibility and version for a set of meter types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EnumAlternateAttribute : Attribute
    {
        public int Value;
        public MeterType[] MeterTypes;
        public bool Visible = true;
        public string Version = "0.0";

        public EnumAlternateAttribute(string version = "0.0", int value = 0, bool visible = true, params MeterType[] meterTypes)
        {
            Version = version;
            Value = value;
            Visible = visible;

            // When no meter types are given, the attribute applies to M730, M730IS and MWD730.
            if (meterTypes == null || meterTypes.Length == 0)
                MeterTypes = new MeterType[] { MeterType.M730, MeterType.M730IS, MeterType.MWD730 };
            else
                MeterTypes = meterTypes;
        }
    };

    /// <summary>
    /// This is the V3 settings record. It ends at AdminFlags, and its field names must match
    /// SysSettingsSpartan_t so the by-name conversions work.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct SysSettingsSpartanV3_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string UserDefinedName;
        public DateFormatSpartan_t DateFormat;
        public float NoiseLevel;				// a noise threshold in dB - levels below this value will not be recorded.
        public float dBReference;               // The reference level in dB
        public Language Language;				// The language for the UI and the templates.
        public DecimalFormat DecimalChar;			// decimal or comma
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string BLEAuthKey;
        public float CalLevel;
        /// <summary>
        /// With SizeConst 32, at most 31 characters are kept after marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string AdminPass;
        public Int32 AdminFlags;

        /// <summary>
        /// Struct copies are made through boxed objects because FieldInfo.SetValue on an unboxed
        /// struct would write into a temporary copy. Fields are taken from the V3 layout, so every
        /// V3 field name must exist in SysSettingsSpartan_t or GetField returns null and the loop
        /// throws.
        /// </summary>
        public static explicit operator SysSettingsSpartanV3_t(SysSettingsSpartan_t v)
        {
            SysSettingsSpartanV3_t retVal = new SysSettingsSpartanV3_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(SysSettingsSpartanV3_t);
            Type type2 = typeof(SysSettingsSpartan_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                prop.SetValue(boxedRetVal, field.GetValue(boxedNew));
            }

            return (SysSettingsSpartanV3_t)boxedRetVal;
        }
    };

    /// <summary>
    /// This is the full settings record. Its Ansi fixed-length strings and sequential order define
    /// the byte layout, and the JsonProperty names are the serialized keys, so renaming a C# field
    /// does not change the JSON.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), Serializable]
    public struct SysSettingsSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DEVICE_NAME")]
        public string UserDefinedName;
        [JsonProperty("TAG_DATE_FORMAT")]
        public DateFormatSpartan_t DateFormat;
        [JsonProperty("TAG_NOISE_LEVEL")]
        public float NoiseLevel;				// a noise threshold in dB - levels below this value will not be recorded.
        [JsonProperty("TAG_DB_REF")]
        public float dBReference;               // The reference level in dB
        [JsonProperty("TAG_LANGUAGE")]
        public Language Language;				// The language for the UI and the templates.
        [JsonProperty("TAG_DECIMAL_SEPARATOR")]
        public DecimalFormat DecimalChar;			// decimal or comma
        [JsonProperty("TAG_AUTO_OFF_TIME")]
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_BLE_AUTH_KEY")]
        public string BLEAuthKey;
        [JsonProperty("TAG_CAL_LEVEL")]
        public float CalLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        [JsonProperty("TAG_ADMIN_PASS")]
        public string AdminPass;
        [JsonProperty("TAG_ADMIN_FLAGS")]
        public Int32 AdminFlags;
        [JsonProperty("TAG_AUTO_STORE_ENABLE")]
        public PropOnOff_t AutoStoreEnable;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MODEM_ENABLE")]
        public PropOnOff_t ModemEnable;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PERIOD")]
        public Int32 ModemPeriod;
        /// <summary>
        /// This is a 256-byte fixed string, so at most 255 characters are kept.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MODEM_HOST")]
        public string ModemHost;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PORT")]
        public Int32 ModemPort;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MODEM_APN")]
        public string ModemAPN;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_BACKLIGHT")]
        public Int32 Backlight;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_CORRECTION_SELECT")]
        public Int32 CorrSelect;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MIC_SELECT")]
        public MicModel MicSelect;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_PREAMP_SERIAL")]
        public string PreampSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MIC_SERIAL")]
        public string MicSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_MIC_MODEL")]
        public string MicModel;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_SENSITIVITY")]
        public float MicSensitivity;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_DC_OUT_ENABLE")]
        public PropOnOff_t DCOutEnable;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_DAC_OUT_ADJUST")]
        public Int32 DACOutAdjust;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_EXT_SHUTOFF_VOLT")]
        public float ExtShutdownVolt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NAME")]
        public string CustomMicName;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_SENS_DB")]
        public float CustomMicSensitivity;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NOISE")]
        public float CustomMicNoiseLevel;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_COLOR_SCHEME")]
        public ColorScheme ColorScheme;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_BLE_CONTROL")]
        public PropOnOff_t BleControl;
        [SupportedAttribute(MeterType.M821)]
        [JsonProperty("TAG_AIRPLANE_MODE")]
        public PropOnOff_t AirplaneMode;

        public static explicit operator SysSettingsSpartan_t(SysSettingsSpartanV3_t v)
        {
            SysSettingsSpartan_t retVal = new SysSettingsSpartan_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(SysSettingsSpartanV3_t);
            Type type2 = typeof(SysSettingsSpartan_t);
            // Only the V3 fields are copied. AutoStoreEnable and all later fields keep their
            // default values in the result.
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                // When the two layouts use different enum types for one field, the value is
                // carried over by its name. The boxed value is unboxed as int, so the source
                // enum's underlying type must be int. A number with no name in the target enum
                // leaves that field at its default, which is 0.
                if (field.FieldType.IsEnum && field.FieldType != prop.FieldType)
                {
                    var val = prop.GetValue(boxedNew);
                    string name = Enum.GetName(field.FieldType, (int)val);
                    if (!String.IsNullOrEmpty(name))
                    {
                        field.SetValue(boxedRetVal, Enum.Parse(field.FieldType, name));
                    }
                }
                else
                {
                    field.SetValue(boxedRetVal, prop.GetValue(boxedNew));
                }
            }

            return (SysSettingsSpartan_t)boxedRetVal;
        }

        /// <summary>
        /// This is a plain field-by-field copy with no enum mapping. Every field of the NoAdmin
        /// layout must exist in the full layout under the same name and type, or SetValue throws.
        /// </summary>
        public static explicit operator SysSettingsSpartan_t(SysSettingsSpartanNoAdmin_t v)
        {
            SysSettingsSpartan_t retVal = new SysSettingsSpartan_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(SysSettingsSpartanNoAdmin_t);
            Type type2 = typeof(SysSettingsSpartan_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                field.SetValue(boxedRetVal, prop.GetValue(boxedNew));
            }

            return (SysSettingsSpartan_t)boxedRetVal;
        }
    };

    /// <summary>
    /// This is the V2 measurement settings record. The sequential layout fixes every offset, and
    /// field names must line up with V1 and MeasSettingsSpartan_t for the reflection-based
    /// conversions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct MeasSettingsSpartanV2_t : ISupportByteArrayConversion
    {
        // Basic Setup Menu
        public FreqWeighting_t FrequencyWeighting;
        public DetectorSelect_t TimeWeighting;
        public PeakWeighting_t PeakWeighting;

        public PropOnOff_t Dos1Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos1ConfigSelect;		// the configuration used for this dosimeter.
        public DoseMode_t Dos1Mode;			// measurement mode to use.
        /// <summary>
        /// At most 15 characters are kept in the 16-byte title.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos1Title;				// User-entered title string

        public FreqWeighting_t Dos1FrequencyWeighting;
        public DetectorSelect_t Dos1TimeWeighting;
        public PeakWeighting_t Dos1PeakWeighting;
        public ExchangeRateId_t Dos1ExchangeRate;
        public PropOnOff_t Dos1ThresholdEnable;  // Use threshold
        public float Dos1ThresholdLevel;    // What is the noise threshold level?
        public float Dos1CriterionLevel;	// the value used to measure the dose.
        /// <summary>
        /// This field is an Int32 in V2. V1 stores it as float, and the upgrade rounds it to the
        /// nearest integer.
        /// </summary>
        public Int32 Dos1CriterionTime;	// The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos1ShiftTime;			// Shift length in hours

        public PropOnOff_t Dos2Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos2ConfigSelect;		// the configuration used for this dosimeter.
        public DoseMode_t Dos2Mode;			// measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos2Title;				// User-entered title string
        public FreqWeighting_t Dos2FrequencyWeighting;
        public DetectorSelect_t Dos2TimeWeighting;
        public PeakWeighting_t Dos2PeakWeighting;
        public ExchangeRateId_t Dos2ExchangeRate;
        public PropOnOff_t Dos2ThresholdEnable;  // Use threshold
        public float Dos2ThresholdLevel;    // What is the noise threshold level?
        public float Dos2CriterionLevel;	// the value used to measure the dose.
        public Int32 Dos2CriterionTime;	// The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos2ShiftTime;			// Shift length in hours

        public PropOnOff_t Dos3Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos3ConfigSelect;		// the configuration used for this dosimeter.
        public DoseMode_t Dos3Mode;			// measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos3Title;				// User-entered title string
        public FreqWeighting_t Dos3FrequencyWeighting;
        public DetectorSelect_t Dos3TimeWeighting;
        public PeakWeighting_t Dos3PeakWeighting;
        public ExchangeRateId_t Dos3ExchangeRate;
        public PropOnOff_t Dos3ThresholdEnable;  // Use threshold
        public float Dos3ThresholdLevel;    // What is the noise threshold level?
        public float Dos3CriterionLevel;	// the value used to measure the dose.
        public Int32 Dos3CriterionTime;	// The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos3ShiftTime;			// Shift length in hours

        public PropOnOff_t Dos4Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos4ConfigSelect;		// the configuration used for this dosimeter.
        public DoseMode_t Dos4Mode;			// measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos4Title;				// User-entered title string
        public FreqWeighting_t Dos4FrequencyWeighting;
        public DetectorSelect_t Dos4TimeWeighting;
        public PeakWeighting_t Dos4PeakWeighting;
        public ExchangeRateId_t Dos4ExchangeRate;
        public PropOnOff_t Dos4ThresholdEnable;  // Use threshold
        public float Dos4ThresholdLevel;    // What is the noise threshold level?
        public float Dos4CriterionLevel;	// the value used to measure the dose.
        public Int32 Dos4CriterionTime;	// The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos4ShiftTime;			// Shift length in hours

        public PropOnOff_t Alarm1Enable;     // Alarm 1 enable or disabled (plural allowed)
        public PropOnOff_t Alarm1LEDIndicator;
        public DosAlarmSrc_t Alarm1Source;   // Alarm 1 sound source.
        public float Alarm1ActionLevel;		// Alarm 1 action level.
        public float Alarm1LimitLevel;		// Alarm 1 limit leveld
        public PropOnOff_t Alarm2Enable;     // Alarm 2 enable or disabled (plural allowed)
        public PropOnOff_t Alarm2LEDIndicator;
        public DosAlarmSrc_t Alarm2Source;	// Alarm 2 sound source.
        public float Alarm2ActionLevel;		// Alarm 2 action level.
        public float Alarm2_LimitLevel;		// Alarm 2 limit level

        public PropOnOff_t TimeHistoryEnable;    // Enable or disable time history measurement.
        /// <summary>
        /// TimeHistPeriodEnumToSeconds converts this value to 1, 5, 15, 30 or 60 seconds, and to 1
        /// second for anything else.
        /// </summary>
        public DosTimeHistPeriod_t TimeHistoryPeriod;	// set the measurement integration period (should not exceed 1hr)
        public UInt32 TimeHistoryFlags; // flags from theDOS_THF_* group

        public PropOnOff_t OBAEnable;        // Enable or Disable the 1/3rd octave spectrum analyzer
        public FreqWeighting_t OBAFreqWeight; // The frequency weighting for this measurement.

        public PropOnOff_t EventSoundRecEnable;
        // These events will be used for SPLLog recording and event sound recording.
        public UInt32 SoundRecTrigSrc;   // The source to trigger Event SPLLog/Sound recording
        public float SoundRecTrigLvl;	// The trigger level for the source. // dB or pRes
        public UInt32 SoundRecMinInterval;		// No matter many events occur, the meter will not record more often than this interval. // seconds.
        public UInt32 SoundRecEventPeriod; // The length of sound and event recording (CPI) // seconds
        public UInt32 SoundRecPreEventPeriod;	// The sound and event recording into the measurement is this many seconds before the trigger. // seconds.
        public float SPL1;
        public float SPL2;
        public float Peak1;
        public float Peak2;
        public float Peak3;
        public PropOnOff_t AutoCalEnable;
        public TimerMode_t TimerMode;     // Manual, Immediate 10s, Timed (any day), Daily Timer
        /// <summary>
        /// Under the YYMMDD format, a date such as 24 March 2025 is stored as 250324.
        /// </summary>
        public UInt32 TimerStartDate;  // Dates are YYMMDD format
        public UInt32 TimerStopDate;	// dates are YYMMDD format
        /// <summary>
        /// A value such as 480 means 08:00, counted as minutes from midnight.
        /// </summary>
        public Int32 Timer1StartTime;		// the minute of the day to start the measurements.
        public Int32 Timer1StopTime;		// the minute of the day to stop the measurements.
        public PropOnOff_t Timer2Enable;
        public Int32 Timer2StartTime;		// the minute of the day to start the measurements.
        public Int32 Timer2StopTime;		// the minute of the day to stop the measurements.
        public PropOnOff_t Timer3Enable;
        public Int32 Timer3StartTime;		// the minute of the day to start the measurements.
        public Int32 Timer3StopTime;		// the minute of the day to stop the measurements.
        public Int32 TimedStopDuration;		// The amount of time to keep the meter running when a stop-delay is captured in a daily timer operation (min)
        public PropOnOff_t DailyTimerMerge;    // A Timed Stop event will be merged with the subsequent Timer 1, 2, or 3 Start event, without stopping the meter. [true] or Dailytimer events will be prefaced with a DailyStop event and followed by the appropriate DailyStart event, stopping the measurement. [false].

        /// <summary>
        /// The upgrade copies every V1 field into V2 by name. A V2 field that V1 lacks stays at its
        /// default.
        /// </summary>
        public static explicit operator MeasSettingsSpartanV2_t(MeasSettingsSpartanV1_t v)
        {
            MeasSettingsSpartanV2_t retVal = new MeasSettingsSpartanV2_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(MeasSettingsSpartanV1_t);
            Type type2 = typeof(MeasSettingsSpartanV2_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                // The CriterionTime fields are float in V1 and Int32 in V2. Convert.ToInt32 rounds
                // to the nearest integer, and exact halves go to the even number: 480.4f becomes
                // 480, and 480.5f also becomes 480. The explicit (float) unbox throws unless the
                // V1 field is exactly float.
                if (prop.Name.Contains("CriterionTime"))
                {
                    float val = (float)prop.GetValue(boxedNew);
                    field.SetValue(boxedRetVal, Convert.ToInt32(val));
                }
                else
                {
                    field.SetValue(boxedRetVal, prop.GetValue(boxedNew));
                }
            }

            return (MeasSettingsSpartanV2_t)boxedRetVal;
        }

        /// <summary>
        /// The loop runs over the V2 fields, so every V2 field name must also exist in
        /// MeasSettingsSpartan_t. Fields that only that layout has are dropped.
        /// </summary>
        public static explicit operator MeasSettingsSpartanV2_t(MeasSettingsSpartan_t v)
        {
            MeasSettingsSpartanV2_t retVal = new MeasSettingsSpartanV2_t();
            object boxedNew = v;
            object boxedRetVal = retVal;
            Type type1 = typeof(MeasSettingsSpartanV2_t);
            Type type2 = typeof(MeasSettingsSpartan_t);
            foreach (FieldInfo prop in type1.GetFields())
            {
                FieldInfo field = type2.GetField(prop.Name);
                // Enums that differ between the two layouts are matched by the name of their int
                // value. Unmatched values leave the V2 field at its default.
                if(prop.FieldType.IsEnum && prop.FieldType != field.FieldType)
                {
                    var val = field.GetValue(boxedNew);
                    string name = Enum.GetName(prop.FieldType, (int)val);
                    if (!String.IsNullOrEmpty(name))
                    {
                        prop.SetValue(boxedRetVal, Enum.Parse(prop.FieldType, name));
                    }
                }
                else
                {
                    prop.SetValue(boxedRetVal, field.GetValue(boxedNew));
                }
            }

            return (MeasSettingsSpartanV2_t)boxedRetVal;
        }
    }
}
