/*
 * Holds one meter and preamp calibration record as an observable object that XML serializes under
 * fixed element names, while the derived text properties are kept out of both XML and JSON. A
 * record is filled either through the parameterless constructor and property setters or from a
 * CalData2_t plus a separate level. The date is kept as seconds from GalneRo.Epoch, and every date
 * text is rebuilt from it on each read. The offset is derived from the scale by GetCalOffset
 * according to the calibration type. ToString flattens the record into pipe-separated text, and
 * equality and hashing use only preamp type, preamp name, model, serial and date.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;
using GalaSoft.MvvmLight;
using System.Text;

/// <summary>
/// Calibration class represents meter and preamp calibration data.
/// </summary>
namespace BrireTo.SDK.LorvaDex.Legacy
{
    [XmlType("Calibration")]
    public class Calibration : ObservableObject, IEquatable<Calibration>
    {
        #region Xml_Serialized_Properties

        private CalibrationType _calibrationType;
        private PreampType _preampType;
        private string _preampName;
        private string _meterModel;
        private string _serialNumber;
        private uint _calibrationDate;
        private float _calibrationScale;
        private float _calibrationLevel;
        private float _calibrationOffset;
        private float _deviation;
        private int _bins;
        private float[] _spectralData;
        private bool _sessionLog;
        /// <summary>
        /// These string fields are overwritten by their getters on every read, so each holds only
        /// the last text produced; nothing reads them back.
        /// </summary>
        private string _calibrationDateStr;
        private string _calibrationDateShortStr;
        private string _calibrationScaleStr;
        private string _calibrationLevelStr;
        private string _calibrationOffsetStr;
        private string _deviationStr;
        // NOTE: Constructors take an optional parameter
        // to indicate the Calibration is stored in the 
        // session log.

        [XmlElement("CalType")]
        public CalibrationType CalibrationType
        {
            get => _calibrationType;
            set => Set(ref _calibrationType, value);
        }

        [XmlElement("PreampType")]
        public PreampType PreampType
        {
            get => _preampType;
            set => Set(ref _preampType, value);
        }

        [XmlElement("PreampName")]
        public string PreampName
        {
            get => _preampName;
            set => Set(ref _preampName, value);
        }

        [XmlElement("Model")]
        public string MeterModel
        {
            get => _meterModel;
            set => Set(ref _meterModel, value);
        }

        [XmlElement("SerialNumber")]
        public string SerialNumber
        {
            get => _serialNumber;
            set => Set(ref _serialNumber, value);
        }

        /// <summary>
        /// Seconds counted from GalneRo.Epoch. Every date text and GetCalDateTime build on this
        /// value.
        /// </summary>
        [XmlElement("CalDate")]
        public uint CalibrationDate
        {
            get => _calibrationDate;
            set => Set(ref _calibrationDate, value);
        }

        [XmlElement("CalScale")]
        public float CalibrationScale
        {
            get => _calibrationScale;
            set => Set(ref _calibrationScale, value);
        }

        [XmlElement("CalLevel")]
        public float CalibrationLevel
        {
            get => _calibrationLevel;
            set => Set(ref _calibrationLevel, value);
        }

        [XmlElement("CalOffset")]
        public float CalibrationOffset
        {
            get => _calibrationOffset;
            set => Set(ref _calibrationOffset, value);
        }

        [XmlElement("Deviation")]
        public float Deviation
        {
            get => _deviation;
            // Unlike the other setters this assigns the field directly instead of calling Set, so
            // no property change notification is raised for Deviation.
            set => _deviation = value;
        }

        [XmlElement("Bins")]
        public int Bins
        {
            get => _bins;
            set => Set(ref _bins, value);
        }

        [XmlArray("Spectra")]
        [XmlArrayItem("Bin")]
        public float[] SpectralData
        {
            get => _spectralData;
            set => Set(ref _spectralData, value);
        }
        #endregion // Xml_Serialized_Properties

        #region NonSerialized_Properties

        /// <summary>
        /// Tests the bin count, not the array, so a positive Bins with a null SpectralData still
        /// reports true.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool SpectralDataAvailable => _bins > 0;

        /// <summary>
        /// Indicates the calibration is stored in the session log.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool SessionLog
        {
            get => _sessionLog;
            set => Set(ref _sessionLog, value);
        }

        /// <summary>
        /// Formatted Calibration date from epoch: Int to string.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string CalibrationDateStr
        {
            // Recomputed from CalibrationDate on every read; it is an empty string whenever
            // GetCalDateTimeString catches an exception.
            get => _calibrationDateStr = $"{GetCalDateTimeString("dd MMM yyyy HH:mm:ss")}";
            private set => _calibrationDateStr = value;
        }

        /// <summary>
        /// Formatted short type used for Excel export.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string CalibrationDateShortStr
        {
            get => _calibrationDateShortStr = $"{GetCalDateTimeString("yyyy-MM-dd")}";
            private set => _calibrationDateShortStr = value;
        }

        /// <summary>
        /// Formatted Calibration scale from value: Float to string.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string CalibrationScaleStr
        {
            // F2 rounds to two decimals, so a scale of 0.5 reads "0.50 dB".
            get => _calibrationScaleStr = $"{CalibrationScale:F2} dB";
            private set => _calibrationScaleStr = value;
        }

        /// <summary>
        /// Formatted Calibration level from value: Float to string.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string CalibrationLevelStr
        {
            get => _calibrationLevelStr = $"{CalibrationLevel:F2} dB";
            private set => _calibrationLevelStr = value;
        }

        /// <summary>
        /// Formatted Calibration offset from value: Float to string.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string CalibrationOffsetStr
        {
            // Calls GetCalOffset instead of reading the stored CalibrationOffset, so the text
            // follows the current scale and type.
            get => _calibrationOffsetStr = $"{GetCalOffset():F2} dB";
            private set => _calibrationOffsetStr = value;
        }

        /// <summary>
        /// Formatted instrument deviation from value: Float to string.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string DeviationStr
        {
            get => _deviationStr = $"{Deviation:F2} dB";
            private set => _deviationStr = value;
        }

        private string _modelSerialKey;

        [XmlIgnore]
        [JsonIgnore]
        public string ModelSerialKey
        {
            get
            {
                // Built only while the cache is null or empty, so later changes to MeterModel or
                // SerialNumber do not update a key that was already built. With both null the key
                // becomes a single space, which is then cached.
                if (string.IsNullOrEmpty(_modelSerialKey))
                {
                    _modelSerialKey = string.Format("{0} {1}", _meterModel, _serialNumber);
                }
                return _modelSerialKey;
            }
            // Setting null or empty makes the next read rebuild the key from model and serial.
            set => _modelSerialKey = value;
        }
#endregion // Nonserialized_Properties

        /// <summary>
        /// XmlSerializer needs this constructor; all fields start at zero, null or false until
        /// setters run.
        /// </summary>
        public Calibration()
        {

        }
        public Calibration(
            CalibrationType calType,
            string name,
            string model,
            string serial,
            CalData2_t calData,
            float level,
            bool sessionLog = false)
        {
            _calibrationType = calType;
            // The raw preamp value is cast to the enum without any range check.
            _preampType = (PreampType)calData.preampType;
            _preampName = name;
            _meterModel = model;
            _serialNumber = serial;
            _calibrationDate = calData.calibrationDate;
            _calibrationScale = calData.calibrationScale;
            _calibrationLevel = level;
            // GetCalOffset reads CalibrationType and CalibrationScale, so it has to run after both
            // fields are assigned above.
            _calibrationOffset = GetCalOffset();
            _bins = calData.bins;
            _spectralData = calData.spectralData;
            _sessionLog = sessionLog;
            // Uses the same "model serial" shape that the ModelSerialKey getter builds.
            _modelSerialKey = $"{model} {serial}";
        }

        /// <summary>
        /// Provide human readable Calibration date stamp.
        /// </summary>
        public DateTime GetCalDateTime()
        {
            // Unlike the string version, this does not catch the ArgumentOutOfRangeException that
            // AddSeconds throws when the result falls outside the DateTime range.
            return (GalneRo.Epoch.AddSeconds(CalibrationDate));
        }

        /// <summary>
        /// Provide human readable Calibration date stamp.
        /// </summary>
        public string GetCalDateTimeString()
        {
            // The default format also shows the abbreviated weekday.
            return (GetCalDateTimeString("ddd dd MMM yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Provide human readable Calibration date stamp.
        /// </summary>
        public string GetCalDateTimeString(string dateFormat)
        {
            // Stays empty if anything below throws, for example on an invalid format string.
            var dateString = string.Empty;
            try
            {
                DateTime epoch = GalneRo.Epoch;
                DateTime dateTime = epoch.AddSeconds(CalibrationDate);
                // Month and day names come from the current culture.
                dateString = dateTime.ToString(dateFormat);
            }
            catch (Exception err)
            {
                // The exception message is read but not used, so callers only see an empty string.
                var msg = err.Message;
            }
            return dateString;
        }

        /// <summary>
        /// Calc calibration offset from scale value
        /// </summary>
        public float GetCalOffset()
        {
            // Calibration types other than Normal and CalCheck fall through and return 0.
            var offset = 0.0f;
            switch (CalibrationType)
            {
                case Legacy.CalibrationType.Normal:
                {
                    // Converts a linear scale to decibels: scale 0.1 gives 20, scale 1 gives 0,
                    // scale 0 gives positive infinity and a negative scale gives NaN.
                    offset = (float)(-20.0f * Math.Log10(CalibrationScale));
                    break;
                }
                case Legacy.CalibrationType.CalCheck:
                {
                    // For CalCheck the scale already holds the offset in decibels, so it is
                    // returned as is.
                    offset = CalibrationScale;
                    break;
                }
            }
            return offset;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            var msg = string.Empty;
            var nullStr = " --- ";
            var calLevelStr = nullStr;
            var calOffsetStr = nullStr;
            {
                // A level of zero or below prints as " --- ".
                if (CalibrationLevel > 0.0f)
                {
                    calLevelStr = CalibrationLevelStr;
                }
            }
            {
                // The check is on the scale rather than the offset, so a non-positive scale, which
                // would yield infinity or NaN for Normal, prints as " --- ".
                if (CalibrationScale > 0.0f)
                {
                    calOffsetStr = CalibrationOffsetStr;
                }
            }

            // Field order of the output: type, model, serial, preamp name, level, offset, date,
            // then the bin section.
            sb.AppendFormat("{0}|",CalibrationType.ToString());
            sb.AppendFormat("{0}|",MeterModel);
            sb.AppendFormat("{0}|",SerialNumber);
            sb.AppendFormat("{0}|",PreampName);
            
            sb.AppendFormat("{0}|",calLevelStr);
            sb.AppendFormat("{0}|",calOffsetStr);
            sb.AppendFormat("{0}|", CalibrationDateStr);

            // Writes the Bins count even when it differs from the array length, then every
            // spectral value to two decimals, for example "BIN|2|1.00|0.50".
            sb.AppendFormat("BIN|{0}",Bins);
            if (SpectralData != null)
            {
                for(var i =0; i < SpectralData.Length; i++)
                {
                    sb.AppendFormat("|{0:F2}", SpectralData[i]);
                }
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Calbration equality comparison.
        /// </summary>
        public bool Equals(Calibration other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Type, scale, level, offset, deviation, bins and spectra are ignored, so two records
            // for the same preamp, meter and date compare equal.
            return (this.PreampType == other.PreampType &&
                this.PreampName == other.PreampName &&
                this.MeterModel == other.MeterModel &&
                this.SerialNumber == other.SerialNumber &&
                this.CalibrationDate == other.CalibrationDate);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Calibration);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            // Mixes the same five fields used by Equals so that equal records hash alike;
            // multiplication binds tighter than XOR, and in an unchecked context overflow wraps.
            hash = (hash * 23 ^ (int)this.PreampType) * 23 ^ (this.PreampName ?? "").GetHashCode();
            hash = (hash * 23 ^ (this.MeterModel ?? "").GetHashCode()) * 23 ^ (this.SerialNumber ?? "").GetHashCode();
            // A date above int.MaxValue becomes negative through this cast in an unchecked
            // context, which still gives a stable hash.
            hash = (hash * 23 ^ (int)this.CalibrationDate);
            return hash;
        }

        public static bool operator ==(Calibration lhs, Calibration rhs)
        {
            // A null left side equals only a null right side; a null right side with a non-null
            // left side is rejected by Equals.
            if (lhs is null)
            {
                return rhs is null;
            }
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Calibration lhs, Calibration rhs)
        {
            // Defined through == so the two operators can never disagree.
            return !(lhs == rhs);
        }
    }
}
