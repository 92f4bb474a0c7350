/*
 * Decodes binary records from Spartan device files into .NET objects. The byte-layout structs are
 * marshalled in sequence, and MeasHistSpartan_t can also be filled from the V2 layout by copying
 * fields by name. SessionLogEntry_t turns an 8-byte log record into localized type and cause text.
 * For time history, MapMetricData first builds an ordered list of X21MetricMeta from the
 * enabled-metric flag banks. Each Deserialize_v* call then reads one row from a stream and walks
 * that list to pull 16-bit values into named floats, band arrays and two display lists. Every row
 * rewrites MetricListIndex on the same shared meta objects.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utility;
using BrireTo.SDK.LDStrings.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Core
{
    #region Classes and Structs

    /// <summary>
    /// Holds a device description as a fixed 2048-byte buffer, marshalled inline as an array of
    /// unsigned bytes.
    /// </summary>
    [Serializable]
    public struct DeviceDescSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048, ArraySubType = UnmanagedType.U1)]
        public byte[] deviceDesc;
        public int length;

        /// <summary>
        /// length is not consulted here; the text ends at the first NUL or at the end of the
        /// buffer.
        /// </summary>
        public override string ToString()
        {
            // The whole buffer is decoded first, so trailing NUL padding becomes '\0' characters
            // that the next step trims off.
            string retStr = Encoding.UTF8.GetString(deviceDesc);
            // cut off at the first null
            var index = retStr.IndexOf('\0');
            if (index >= 0)
                retStr = retStr.Substring(0, index);
            return retStr;
        }
    }

    /// <summary>
    /// With sequential layout and 4-byte packing, the field order below is the byte order of the
    /// record. That is a record header, then header/data/footer triples for the any-data, Ln and
    /// OBA blocks, then the record footer, so reordering fields changes what bytes each one maps
    /// to.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MeasHistSpartan_t : ISupportByteArrayConversion
    {
        public BlockHeaderSpartan_t measRecordHeader;
        public BlockHeaderSpartan_t measAnyDataHeader;
        public MeasAnyDataSpartan_t measAnyData;
        public BlockFooterSpartan_t measAnyDataFooter;
        public BlockHeaderSpartan_t measLnDataHeader;
        public LnDataSpartan_t measLnData;
        public BlockFooterSpartan_t measLnDataFooter;
        public BlockHeaderSpartan_t measObaDataHeader;
        public ObaData48Bins_t measObaData;
        public BlockFooterSpartan_t measObaDataFooter;
        public BlockFooterSpartan_t measRecordFooter;

        /// <summary>
        /// Copies each public field of the V2 struct into the field of the same name here; fields
        /// with no V2 counterpart keep their defaults. A V2 field name missing here makes GetField
        /// return null, so SetValue then throws.
        /// </summary>
        public static explicit operator MeasHistSpartan_t(MeasHistSpartanV2_t v)
        {
            var v3 = new MeasHistSpartan_t();
            object v2Boxed = v;
            // The destination is boxed before the loop because FieldInfo.SetValue on an unboxed
            // struct would write into a temporary copy; the changes live in v3Boxed and are
            // unboxed on return.
            object v3Boxed = v3;
            var v2Type = typeof(MeasHistSpartanV2_t);
            var v3Type = typeof(MeasHistSpartan_t);
            foreach (var srcField in v2Type.GetFields())
            {
                var destField = v3Type.GetField(srcField.Name);
                destField.SetValue(v3Boxed, srcField.GetValue(v2Boxed));
            }
            return (MeasHistSpartan_t)v3Boxed;
        }
    }

    /// <summary>
    /// One 8-byte session log record: a 32-bit timestamp at offset 0, a 16-bit type code at 4 and a
    /// 16-bit cause code at 6. For sound-record entries the last field holds the record number
    /// instead.
    /// </summary>
    [Serializable]
    public class SessionLogEntry_t
    {
        private const int SESSION_LOG_ENTRY_SIZE = 8;

        private const int TimeStampOffset = 0;
        private const int TypeIdOffset = 4;
        private const int CauseOrSRecNumOffset = 6;

        public uint Timestamp { get; set; }
        public string Type { get; set; }
        public string Cause { get; set; }
        public int Number { get; set; }
        public SpartanSLogType TypeId { get; set; }
        public SpartanSLogCause CauseId { get; set; }

        /// <summary>
        /// entry needs at least 8 bytes or BitConverter throws. The values are read in the
        /// platform's byte order, and the raw codes are kept in TypeId and CauseId alongside the
        /// localized strings.
        /// </summary>
        public SessionLogEntry_t(byte[] entry)
        {
            Timestamp = BitConverter.ToUInt32(entry, TimeStampOffset);
            Number = 0;
            TypeId = (SpartanSLogType) BitConverter.ToUInt16(entry, TypeIdOffset);
            CauseId = (SpartanSLogCause) BitConverter.ToUInt16(entry, CauseOrSRecNumOffset);

            // The type is handled first because a sound-record entry changes CauseId before the
            // cause switch runs.
            switch (TypeId)
            {
                case SpartanSLogType.Run:
                    Type = Resources.GIDS_Run;
                    break;
                case SpartanSLogType.Stop:
                    Type = Resources.GIDS_stop1;
                    break;
                case SpartanSLogType.Pause:
                    Type = Resources.GIDS_pause;
                    break;
                case SpartanSLogType.Resume:
                    Type = Resources.GIDS_resume;
                    break;
                case SpartanSLogType.SoundRec:
                    Type = Resources.GIDS_SOUND_RECORD;
                    // The cause slot carries the sound record number here. CauseId is then forced
                    // to Event so the next switch labels the entry as an event; a raw value of 7
                    // gives Number 7 and Cause set to the event text.
                    Number = (ushort)CauseId;
                    CauseId = SpartanSLogCause.Event;
                    break;
                case SpartanSLogType.Disconnect:
                    Type = Resources.GIDS_preampDisconnect;
                    break;
                case SpartanSLogType.Connect:
                    Type = Resources.GIDS_preampConnect;
                    break;
                case SpartanSLogType.Fault:
                    Type = Resources.GIDS_fault;
                    break;
                default:
                    Type = Resources.GIDS_UNKNOWN;
                    Cause = $"{(int)((ushort)CauseId)}";
                    break;
            }
            // Maps the cause code to localized text. Any code outside the listed causes gets the
            // unknown label.
            switch (CauseId)
            {
                case SpartanSLogCause.Local:
                    Cause = Resources.GIDS_local;
                    break;
                case SpartanSLogCause.Remote:
                    Cause = Resources.GIDS_remote;
                    break;
                case SpartanSLogCause.Timer:
                    Cause = Resources.GIDS_timer;
                    break;
                case SpartanSLogCause.Power:
                    Cause = Resources.GIDS_Power;
                    break;
                case SpartanSLogCause.Event:
                    Cause = Resources.GIDS_event;
                    break;
                case SpartanSLogCause.Memory:
                    Cause = Resources.GIDS_Memory;
                    break;
                case SpartanSLogCause.DataLoss:
                    Cause = Resources.GIDS_DataLoss;
                    break;
                default:
                    Cause = Resources.GIDS_UNKNOWN;
                    break;
            }
        }
        /// <summary>
        /// Reads up to 8 bytes and advances the stream; any bytes not filled by Read stay zero in
        /// the buffer.
        /// </summary>
        public static SessionLogEntry_t Deserialize(Stream source)
        {
            byte[] buf = new byte[SESSION_LOG_ENTRY_SIZE];
            source.Read(buf, 0, buf.Length);
            return new SessionLogEntry_t(buf);
        }
    }

    /// <summary>
    /// One decoded time-history row. Values reach both the named float fields and X21MetricsList,
    /// and the string columns go to X21SpecialList. Each X21MetricMeta's MetricListIndex records
    /// where its value landed in those lists.
    /// </summary>
    [Serializable()]
    public class TimeHistoryEntry_t
    {
        /// <summary>
        /// Fixed row size used by the v1 and v2 readers.
        /// </summary>
        private const int TIME_HISTORY_ENTRY_SIZE = 18;
        private const int STOP_RECORD_SIZE = 8;

        /// <summary>
        /// Each float is set only when the metric mapping has an entry with the matching MetricId;
        /// otherwise it stays 0.
        /// </summary>
        public float Laeq, Lceq, LasMax, LafMax, Lcpk, Lzpk, Twa3, Twa5, LasMin, LafMin, LaiMin, LaiMax, Lapk, LcsMin, LcsMax, LcfMin, LcfMax, LciMin, LciMax, Lzeq,
                     IntTemp, GaugeTemp, BattVolt, BattPerc, PowerSource, AvgCurrent, EstimatedTime, LzsMin, LzsMax, LzfMin, LzfMax, LziMin, LziMax, ExternalVolts;

        public uint Timestamp { get; set; }
        public ulong TimestampMs { get; set; }
        /// <summary>
        /// Starts at 0; only the full constructor overwrites it, with the value passed in.
        /// </summary>
        public uint? Tms { get; set; } = 0;
        public TimeHistoryFlags Flags { get; set; }
        public bool peakOverloadFlag => Flags.HasFlag(TimeHistoryFlags.OVERLOAD);
        /// <summary>
        /// Numeric values in the order they were read; X21MetricMeta.MetricListIndex indexes into
        /// this list for numeric columns.
        /// </summary>
        public List<float> X21MetricsList = new List<float>();
        /// <summary>
        /// Display strings: the formatted row time first, then power source, overload and invalid
        /// marks when the mapping asks for them. Their MetricListIndex values index into this list.
        /// </summary>
        public ListWithDefault<string> X21SpecialList = new ListWithDefault<string>("");
        /// <summary>
        /// Band arrays: 12 octave and 36 third-octave slots. They are filled slot by slot through
        /// the obaCount counter in SetThMetricValue.
        /// </summary>
        public float[] Oba11 = new float[12];
        public float[] Oba13 = new float[36];
        public float[] ObaOctaveMin = new float[12],
            ObaOctaveMax = new float[12],
            ObaThirdMin = new float[36],
            ObaThirdMax = new float[36];

        /// <summary>
        /// Cleared by every constructor that decodes data.
        /// </summary>
        public bool exclude;
        public float offset;

        /// <summary>
        /// Reads the flags at offset 0 and treats the row as a stop record when the STOP bit is
        /// set. BuildVer3TimeHistory rereads the flags at the same index and fills the rest.
        /// </summary>
        public TimeHistoryEntry_t(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList)
        {
            int index = 0;
            Timestamp = recTimestamp;
            // 1000UL forces a 64-bit product, so even uint.MaxValue seconds fits in milliseconds;
            // 5 seconds gives 5000.
            TimestampMs = recTimestamp * 1000UL;
            Flags = (TimeHistoryFlags) BitConverter.ToUInt16(data, index);
            BuildVer3TimeHistory(recTimestamp, data, metaList, (Flags & TimeHistoryFlags.STOP) == TimeHistoryFlags.STOP, index);
            exclude = false;
            offset = 0;
        }

        /// <summary>
        /// Leaves every field at its initializer value: empty lists, zeroed band arrays and Tms of
        /// 0.
        /// </summary>
        public TimeHistoryEntry_t()
        {
        }

        /// <summary>
        /// index must point at the 16-bit flags. BuildVer3TimeHistory reads them and either the
        /// stop timestamp or the metric values that follow.
        /// </summary>
        public TimeHistoryEntry_t(uint recTimestamp, byte[] data, bool isStop, IList<X21MetricMeta> metaList, int index = 0)
        {
            TimestampMs = recTimestamp * 1000UL;
            BuildVer3TimeHistory(recTimestamp, data, metaList, isStop, index);
        }

        /// <summary>
        /// Used when the caller has already read the flags. index is the first byte after them: 2
        /// for 16-bit flags, or the flag size passed by Deserialize_v4. fileVersion only gates the
        /// TMS and power-source columns, which need a value above 3.
        /// </summary>
        public TimeHistoryEntry_t(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList, TimeHistoryFlags thFlags, bool isStopOrPause, uint fileVersion, bool tmsEnabled = false, uint tmsVal = 0, int index = 2)
        {
            // index is set to reflect that flags have already been read by the Deserialize function.

            Flags = thFlags;
            Timestamp = recTimestamp; 
            Tms = tmsVal;
            // Adds the sub-second part to the seconds: recTimestamp 10 with tmsVal 250 gives
            // 10250.
            TimestampMs = Timestamp * 1000UL + tmsVal;

            // The row time is counted in seconds from GalneRo.Epoch and stored as text, so it
            // always occupies the first slot this constructor adds to X21SpecialList.
            DateTime date = GalneRo.Epoch.AddSeconds(recTimestamp);
            string time = date.ToString("yyyy-MM-dd  HH:mm:ss");
            X21SpecialList.Add(time);

            // TMS goes into the numeric list ahead of every metric. This happens only when it is
            // enabled, the version is above 3 and the mapping includes a Tms entry.
            if (tmsEnabled && fileVersion > 3)
            {
                var tmsMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Tms);
                if (tmsMeta != null)
                {
                    tmsMeta.MetricListIndex = X21MetricsList.Count;
                    X21MetricsList.Add(tmsVal);
                }
            }

            // Stop and pause rows carry no metric bytes, so they keep only the time string and, if
            // enabled, the TMS value.
            if (!isStopOrPause)
            {
                // look through the meta data to see which metrics are present and read them in.
                uint obaCount = 0;
                // The meta list must be in the order MapMetricData produced, because each metric
                // entry takes the next 2 bytes in turn. Entries with IsMetric false, such as
                // overload or power source, take no bytes.
                foreach (X21MetricMeta elem in metaList)
                {
                    if (elem.IsMetric && index < data.Length)
                    {
                        // Values are signed hundredths: a raw 8550 becomes 85.5 and a raw -250
                        // becomes -2.5.
                        var metricValue = BitConverter.ToInt16(data, index) / 100f;
                        elem.MetricListIndex = X21MetricsList.Count;
                        X21MetricsList.Add(metricValue);
                        // obaCount is threaded through every call so that consecutive band entries
                        // fill consecutive array slots.
                        obaCount = SetThMetricValue(obaCount, elem, metricValue);
                        index += 2;
                    }
                }

                if (fileVersion > 3)
                {
                    // supplement what was in the device with the special fields
                    string pwrSrc;
                    // The guards are tested in order, so when several power bits are set, USB wins
                    // over Qi and Qi over external. With none of them set the source is internal.
                    switch (Flags)
                    {
                        case TimeHistoryFlags expression when (Flags & TimeHistoryFlags.USB_POWERED) == TimeHistoryFlags.USB_POWERED:
                            {
                                pwrSrc = "USB";
                                break;
                            }

                        case TimeHistoryFlags expression1 when (Flags & TimeHistoryFlags.QI_POWERED) == TimeHistoryFlags.QI_POWERED:
                            {
                                pwrSrc = Resources.GIDS_wirelessQi;
                                break;
                            }

                        case TimeHistoryFlags expression2 when (Flags & TimeHistoryFlags.EXT_V_POWERED) == TimeHistoryFlags.EXT_V_POWERED:
                            {
                                pwrSrc = Resources.GIDS_external;
                                break;
                            }

                        default:
                            {
                                pwrSrc = Resources.GIDS_internal;
                                break;
                            }
                    }

                    var pwrMeta = metaList.FirstOrDefault(m => m.Id == MetricId.PwrSource);
                    if (pwrMeta != null)
                    {
                        pwrMeta.MetricListIndex = X21SpecialList.Count;
                        X21SpecialList.Add(pwrSrc);
                    }
                }

                // Overload and invalid are shown as a check mark or an empty string, and are added
                // only if the mapping has the matching entry.
                var over = Flags.HasFlag(TimeHistoryFlags.OVERLOAD) ? "✓" : "";
                var ovMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Overload);
                if (ovMeta != null)
                {
                    ovMeta.MetricListIndex = X21SpecialList.Count;
                    X21SpecialList.Add(over);
                }

                var invalid = Flags.HasFlag(TimeHistoryFlags.DATA_INVALID) ? "✓" : "";
                var invMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Invalid);
                if (invMeta != null)
                {
                    invMeta.MetricListIndex = X21SpecialList.Count;
                    X21SpecialList.Add(invalid);
                }
            }

            exclude = false;
            offset = 0;
        }

        /// <summary>
        /// Sets the value in the time history for a metric ID
        /// </summary>
        /// <param name="obaCount">OBA, 3rd or min or max band.</param>
        /// <param name="elem">Metric MEta data</param>
        /// <param name="val">Value from device</param>
        /// <returns></returns>
        private uint SetThMetricValue(uint obaCount, X21MetricMeta elem, float val)
        {
            // Ids with no case here, such as Tms or Overload, leave every field unchanged and
            // return obaCount as given.
            switch (elem.Id)
            {
                case MetricId.LAeq:
                    Laeq = val;
                    break;
                case MetricId.LCeq:
                    Lceq = val;
                    break;
                case MetricId.LZeq:
                    Lzeq = val;
                    break;
                case MetricId.LApeak:
                    Lapk = val;
                    break;
                case MetricId.LCpeak:
                    Lcpk = val;
                    break;
                case MetricId.LZpeak:
                    Lzpk = val;
                    break;
                case MetricId.TWA3:
                    Twa3 = val;
                    break;
                case MetricId.TWA5:
                    Twa5 = val;
                    break;
                case MetricId.LASmin:
                    LasMin = val;
                    break;
                case MetricId.LASmax:
                    LasMax = val;
                    break;
                case MetricId.LAFmin:
                    LafMin = val;
                    break;
                case MetricId.LAFmax:
                    LafMax = val;
                    break;
                case MetricId.LAImin:
                    LaiMin = val;
                    break;
                case MetricId.LAImax:
                    LaiMax = val;
                    break;
                case MetricId.LCSmin:
                    LcsMin = val;
                    break;
                case MetricId.LCSmax:
                    LcsMax = val;
                    break;
                case MetricId.LCFmin:
                    LcfMin = val;
                    break;
                case MetricId.LCFmax:
                    LcfMax = val;
                    break;
                case MetricId.LCImin:
                    LciMin = val;
                    break;
                case MetricId.LCImax:
                    LciMax = val;
                    break;
                case MetricId.LZSmin:
                    LzsMin = val;
                    break;
                case MetricId.LZSmax:
                    LzsMax = val;
                    break;
                case MetricId.LZFmin:
                    LzfMin = val;
                    break;
                case MetricId.LZFmax:
                    LzfMax = val;
                    break;
                case MetricId.LZImin:
                    LziMin = val;
                    break;
                case MetricId.LZImax:
                    LziMax = val;
                    break;
                case MetricId.IntTemp:
                    IntTemp = val;
                    break;
                case MetricId.GaugeTemp:
                    GaugeTemp = val;
                    break;
                case MetricId.BattVolt:
                    BattVolt = val;
                    break;
                case MetricId.BattPercent:
                    BattPerc = val;
                    break;
                case MetricId.PwrSource:
                    PowerSource = val;
                    break;
                case MetricId.AvgCurrent:
                    AvgCurrent = val;
                    break;
                case MetricId.EstTime:
                    EstimatedTime = val;
                    break;
                case MetricId.ExtVolts:
                    ExternalVolts = val;
                    break;
                case MetricId.FullOba:
                    // Writes at the current slot and then advances. When the counter reaches the
                    // band count it resets to 0, so the next group of bands starts at slot 0. One
                    // counter serves all six band kinds, so each group has to be complete before
                    // another band kind begins, or the next group starts mid-array.
                    Oba11[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821OctaveBins)
                        obaCount = 0;
                    break;
                case MetricId.FullObaMin:
                    ObaOctaveMin[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821OctaveBins)
                        obaCount = 0;
                    break;
                case MetricId.FullObaMax:
                    ObaOctaveMax[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821OctaveBins)
                        obaCount = 0;
                    break;
                case MetricId.ThirdOba:
                    Oba13[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821ThirdBins)
                        obaCount = 0;
                    break;
                case MetricId.ThirdObaMin:
                    ObaThirdMin[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821ThirdBins)
                        obaCount = 0;
                    break;
                case MetricId.ThirdObaMax:
                    ObaThirdMax[(int) obaCount++] = val;
                    if (obaCount >= SpartanConstants.Num821ThirdBins)
                        obaCount = 0;
                    break;
            }

            return obaCount;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped unless DEBUG is
        /// defined where they are compiled; when a call is kept, it always throws.
        /// </summary>
        [Conditional("DEBUG")]
        public static void ThrowIfBad(string msg)
        {
            throw new Exception(msg);
        }

        /// <summary>
        /// Build the time history entry for Spartan version 3 files.
        /// </summary>
        private int BuildVer3TimeHistory(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList, bool isStop, int index)
        {
            // Flags sit at index. For a stop row, the 32-bit timestamp follows them; for a normal
            // row, the metrics follow.
            Flags = (TimeHistoryFlags) BitConverter.ToUInt16(data, index);
            if (isStop)
            {
                // The flags member is followed by a timestamp.  If we're stopping, grab that and use it.
                Timestamp = BitConverter.ToUInt32(data, index += 2);
                // A zero timestamp in the stop record falls back to the timestamp passed in.
                if (Timestamp == 0) Timestamp = recTimestamp;
            }
            else
            {
                uint obaCount = 0;
                Timestamp = recTimestamp;
                // Without a metric mapping the row keeps its flags and timestamp and reads no
                // metrics.
                foreach (X21MetricMeta elem in metaList ?? Enumerable.Empty<X21MetricMeta>())
                {
                    if (elem.IsMetric && index + 4 <= data.Length)
                    {
                        // The pre-increment skips the flags before the first metric and moves 2
                        // bytes per metric after that. The check above allows for the increment,
                        // so reading stops when the next metric would not fit.
                        var metricValue = BitConverter.ToInt16(data, index += 2) / 100f;
                        elem.MetricListIndex = X21MetricsList.Count;
                        // For internal temperature, gauge temperature and average current,
                        // readings above 100 are shifted down by 655.35; a reading of 120.00
                        // becomes -535.35.
                        if (elem.Id == MetricId.IntTemp || elem.Id == MetricId.GaugeTemp || elem.Id == MetricId.AvgCurrent)
                        {
                            if (metricValue > 100f)
                            {
                                metricValue = metricValue - 655.35f;
                            }
                        }
                        X21MetricsList.Add(metricValue);
                        obaCount = SetThMetricValue(obaCount, elem, metricValue);
                    }
                }
            }

            exclude = false;
            offset = 0;
            // Returns the offset of the last value read: the stop timestamp, or the last metric,
            // or the flags if nothing else was read.
            return index;
        }

        /// <summary>
        /// Build the list of mappings of metric to data.
        /// </summary>
        /// <param name="enabledFlags">Metric var file flags for block 1.</param>
        /// <param name="enabledFlags2">Metric data flags for block 2.</param>
        /// <param name="enabledFlags3">Metric data flags for block 3.</param>
        /// <param name="enabledFlags4">Metric data flags for block 4.</param>
        /// <param name="tmsEnabled">Whether TMS is enabled.</param>
        /// <param name="fileVersion">The file version byte.</param>
        /// <returns>List of who goes in what column.</returns>
        public static IList<X21MetricMeta> MapMetricData(TimeHistoryMetricFlags enabledFlags, TimeHistoryMetricFlags_B2 enabledFlags2 = TimeHistoryMetricFlags_B2.None, TimeHistoryMetricFlags_B3 enabledFlags3 = TimeHistoryMetricFlags_B3.None, TimeHistoryMetricFlags_B4 enabledFlags4 = TimeHistoryMetricFlags_B4.None, bool tmsEnabled = false, SpartanFileBlockVersion fileVersion = SpartanFileBlockVersion.Unknown)
        {
            // The returned list has two orders. Its list order, which is by Id after the sort, is
            // the order the row readers consume 2-byte values. Its Column values, renumbered at
            // the end, are the display order.
            var metricMetaMapping = new List<X21MetricMeta>();
            const int bitsPerEnuminFlags = 32;

            // Overload is always requested. Tms is added when enabled, PwrSrc and Invalid from V4
            // on, and Bump and Motion only below V3.
            TimeHistoryMetricFlags_NoFlag noFlagElements = TimeHistoryMetricFlags_NoFlag.Overload;
            if (tmsEnabled)
            {
                noFlagElements = noFlagElements | TimeHistoryMetricFlags_NoFlag.Tms;
            }
            if (fileVersion >= SpartanFileBlockVersion.V4)
            {
                noFlagElements = noFlagElements | TimeHistoryMetricFlags_NoFlag.PwrSrc | TimeHistoryMetricFlags_NoFlag.Invalid;
            }
            if (fileVersion < SpartanFileBlockVersion.V3)
            {
                noFlagElements = noFlagElements | TimeHistoryMetricFlags_NoFlag.Bump | TimeHistoryMetricFlags_NoFlag.Motion;
            }

            AddMetricsFromBank(enabledFlags, fileVersion, bitsPerEnuminFlags, metricMetaMapping);
            AddMetricsFromBank(enabledFlags2, fileVersion, bitsPerEnuminFlags, metricMetaMapping);
            AddMetricsFromBank(enabledFlags3, fileVersion, bitsPerEnuminFlags, metricMetaMapping);
            AddMetricsFromBank(enabledFlags4, fileVersion, bitsPerEnuminFlags, metricMetaMapping);

            // These entries are added as non-metrics, so the row readers give them list slots but
            // read no bytes for them.
            AddMetricsFromBank(noFlagElements, fileVersion, bitsPerEnuminFlags, metricMetaMapping, false);

            // Sorts by metric Id, then by Column within the same Id.
            metricMetaMapping.Sort(s_comparer);
            uint extraColumnIndex = 0;

            // Each multi-column band entry is replaced, at its own list position, by ColumnCount
            // single-column entries with consecutive columns. Later bands are shifted by the
            // columns already added. For example, a 3-band entry at column 5 becomes columns 5, 6
            // and 7, leaving extraColumnIndex at 2, and a following 2-band entry at column 9
            // becomes 11 and 12.
            foreach (var obaElement in metricMetaMapping.Where(m=>m.ColumnCount > 1).OrderBy(m=>m.Column).ToList())
            {
                var index = metricMetaMapping.IndexOf(obaElement);
                metricMetaMapping.Remove(obaElement);
                for (uint j = 0; j < obaElement.ColumnCount; j++)
                {
                    // The expanded entries are always marked as metrics and as not in the linear
                    // graph; the other attributes are copied from the band entry.
                    var newMeta = new X21MetricMeta(2, obaElement.Column + extraColumnIndex++, obaElement.Header, obaElement.Id, true,
                        false, obaElement.Units, obaElement.Adjustable, obaElement.DataType, 1);
                    metricMetaMapping.Insert(index + (int)j, newMeta);
                }
                extraColumnIndex--; // -1 because the last pass through loop iterates it too far
                obaElement.ColumnCount = 1;
            }

            // Renumbers all columns consecutively from FirstMetricColumnOffset, keeping the
            // relative column order. OrderBy is stable, so equal columns keep their list order.
            // The list order itself is not changed.
            var i = SpartanConstants.FirstMetricColumnOffset;
            foreach (var m in metricMetaMapping.OrderBy(u => u.Column).ToList())
            {
                m.Column = i;
                i += 1;
            }

            return metricMetaMapping;
        }

        /// <summary>
        /// A bank whose flags are all zero is skipped. Otherwise each of the 32 single-bit values
        /// is tested against the set flags; the conversions between T and its integer value go
        /// through dynamic.
        /// </summary>
        private static void AddMetricsFromBank<T>(T enabledFlags2, SpartanFileBlockVersion fileVersion, int bitsPerEnum, List<X21MetricMeta> metricMetaMapping, bool areMetrics = true) where T : struct, Enum
        {
            if ((uint)(dynamic)enabledFlags2 != 0)
            {
                for (int j = 0, loopTo = bitsPerEnum - 1; j <= loopTo; j++)
                {
                    var tmpFlag = (T)(dynamic)(1 << j);
                    AddMetaIfEnabled(tmpFlag, enabledFlags2, metricMetaMapping, fileVersion, areMetrics );
                }
            }
        }

        /// <summary>
        /// A set flag produces an entry only if it has a non-empty localized display string, so set
        /// bits without one are dropped. The column order depends on the file version, and a flag
        /// without an OBA size counts as one column.
        /// </summary>
        private static void AddMetaIfEnabled<T>(T metricFlag, T enabledFlags, List<X21MetricMeta> metricMetaMapping, SpartanFileBlockVersion fileVersion, bool isMetric = true) where T : struct, Enum
        {
            if (enabledFlags.HasFlag(metricFlag))
            {
                string hdrStr = AttributeSupportExtensions.GetLocalizedDisplayString(metricFlag, true, DisplayStringType.DisplayString);
                if (!string.IsNullOrEmpty(hdrStr))
                {
                    var col = AttributeSupportExtensions.GetColumnOrder(metricFlag, (uint)fileVersion);
                    var metricId = AttributeSupportExtensions.GetMetricId(metricFlag);
                    var units = AttributeSupportExtensions.GetLocalizedUnits(metricFlag);
                    var graph = AttributeSupportExtensions.GetIsInLinearGraph(metricFlag);
                    uint ObaSize = AttributeSupportExtensions.GetObaSize(metricFlag) ?? 1;
                    Type dataTypeOfMetric = AttributeSupportExtensions.GetDataType(metricFlag);
                    var adjustable = AttributeSupportExtensions.GetIsIsEditBandAdjustable(metricFlag);
                    var newMeta = new X21MetricMeta(2, col, hdrStr, metricId, isMetric, graph, units, adjustable, dataTypeOfMetric, ObaSize);
                    metricMetaMapping.Add(newMeta);
                }
            }
        }

        /// <summary>
        /// Reads a fixed 18-byte row; the constructor takes the flags and stop state from the first
        /// 2 bytes.
        /// </summary>
        public static TimeHistoryEntry_t Deserialize_v1(uint recTimestamp, Stream source, IList<X21MetricMeta> metaList)
        {
            byte[] buf = new byte[TIME_HISTORY_ENTRY_SIZE];
            source.Read(buf, 0, buf.Length);
            return new TimeHistoryEntry_t(recTimestamp, buf, metaList);
        }

        /// <summary>
        /// Version 2 rows have the same layout as version 3 with the fixed 18-byte size.
        /// </summary>
        public static TimeHistoryEntry_t Deserialize_v2(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, TimeHistoryMetricFlags enabledFlags)
        {
            return Deserialize_v3(recTimestamp, source, metaMapping, enabledFlags, TIME_HISTORY_ENTRY_SIZE);
        }

        /// <summary>
        /// Peeks at the 2 flag bytes and seeks back, so the record read next still begins with the
        /// flags; the stream must support Position and Seek.
        /// </summary>
        public static TimeHistoryEntry_t Deserialize_v3(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, TimeHistoryMetricFlags enabledFlagsInFile, int normalRecordSize)
        {
            byte[] tempBuf = new byte[2];
            var originalPosition = source.Position;
            source.Read(tempBuf, 0, 2);
            source.Seek(originalPosition, SeekOrigin.Begin);
            TimeHistoryFlags rowFlags = (TimeHistoryFlags) BitConverter.ToUInt16(tempBuf, 0);
            bool isStopOrPause = rowFlags.HasFlag(TimeHistoryFlags.STOP) || rowFlags.HasFlag(TimeHistoryFlags.PAUSED);
            // Stop and pause records are 8 bytes: the flags, then a 32-bit timestamp at offset 2.
            // All other rows are normalRecordSize bytes.
            byte[] buf = new byte[(isStopOrPause ? 8 : normalRecordSize)];
            source.Read(buf, 0, buf.Length);
            if (isStopOrPause)
            {
                uint tempTs = BitConverter.ToUInt32(buf, 2);
                // A zero timestamp keeps the one passed in.
                if (tempTs != 0)
                    recTimestamp = tempTs;
            }

            if (metaMapping != null)
            {
                // Passing 3 as the version skips the TMS and power-source columns. The default
                // index of 2 starts reading right after the flags.
                return new TimeHistoryEntry_t(recTimestamp, buf, metaMapping, rowFlags, isStopOrPause, 3);
            }
            else
            {
                // Only reached when metaMapping is null; that constructor then reads no metrics.
                return new TimeHistoryEntry_t(recTimestamp, buf, isStopOrPause, metaMapping);
            }
        }

        /// <summary>
        /// Deserializes a struct from a binary stream into one of the two time history types for G4.
        /// </summary>
        /// <typeparam name="T">Type of the flags field; its size decides how the flags are read.</typeparam>
        /// <param name="recTimestamp">timestamp of the time history</param>
        /// <param name="source">binary buffer containing time history records</param>
        /// <param name="metaMapping">map to device metrics</param>
        /// <param name="normalRecordSize">Do not include the 4 byte timestamp.</param>
        /// <returns></returns>
        public static TimeHistoryEntry_t Deserialize_v4<T>(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, int normalRecordSize, bool tmsEnabled, uint tmsVal) where T : struct, IConvertible
        {
            // The size of T decides the flag width. With 4 bytes the flags are read as 32 bits,
            // otherwise as 16 bits from the first 2 bytes.
            int sz = Marshal.SizeOf<T>();
            // At least sz + 4 bytes, so a stop record's timestamp always fits after the flags.
            byte[] buf = new byte[Math.Max(sz + 4, normalRecordSize)];
            source.Read(buf, 0, sz);
            TimeHistoryFlags rowFlags = (TimeHistoryFlags) (4 == sz ? BitConverter.ToUInt32(buf, 0) : BitConverter.ToUInt16(buf, 0));
            bool isStopOrPause = rowFlags.HasFlag(TimeHistoryFlags.STOP) || rowFlags.HasFlag(TimeHistoryFlags.PAUSED);

            // A stop or pause row reads only its 4-byte timestamp. Otherwise the rest of the
            // buffer is read; with 2-byte flags and normalRecordSize 20, that is 2 bytes, then 18.
            var dataToRead = isStopOrPause ? 4 : buf.Length - sz;
            source.Read(buf, sz, dataToRead);
            uint recTimestampNext = isStopOrPause ? BitConverter.ToUInt32(buf, sz) : recTimestamp;
            // Any value here exceeds 3, so TMS and power source are always handled. 32-bit flags
            // pass 5 and 16-bit flags pass 4.
            uint fileVersionOffset = 4 == sz ? (uint)5 : 4;
            return new TimeHistoryEntry_t(recTimestampNext, buf, metaMapping, rowFlags, isStopOrPause, fileVersionOffset, tmsEnabled, tmsVal, sz);
        }

        /// <summary>
        /// Shared by every MapMetricData call; it keeps no state.
        /// </summary>
        private static X21MetricMetaComparer s_comparer = new X21MetricMetaComparer();

        private class X21MetricMetaComparer : Comparer<X21MetricMeta>
        {
            /// <summary>
            /// Orders by Id first and uses Column only to break ties between entries with the same
            /// Id.
            /// </summary>
            public override int Compare(X21MetricMeta x, X21MetricMeta y)
            {
                var r = x.Id.CompareTo(y.Id);
                if (r == 0)
                {
                    r = x.Column.CompareTo(y.Column);
                }
                return r;
            }
        }
    }

    /// <summary>
    /// Process-wide settings held in static properties. They start at 0 and false until something
    /// assigns them.
    /// </summary>
    public static class SpartanG4Options
    {
        public static int NoMotionWarningPeriod { get; set; }

        public static bool ExcludeBumpedData { get; set; }
    }

    #endregion Classes and Structs
}
