/*
 * Holds one measurement interval in display form, built from a raw history record by
 * AssignPropertiesFromStruct. That method copies the header fields, converts each weighting's and
 * detector's raw sums and extremes into decibel arrays, and fills the optional Ln and octave-band
 * spectra only when the record enables them. The spectra come from LoadSpectraData, which reads
 * the first block of band bins as full octave and the block after it as third octave. Equality and
 * hashing use only the scalar header fields, not the arrays.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
  public class SpartanInterval : IEquatable<SpartanInterval>
  {
    public float[] Lweq { get; set; } = new float[SpartanConstants.NumWeightings];
    public float[] SEL { get; set; } = new float[SpartanConstants.NumWeightings];
    /// <summary>
    /// The two-dimensional arrays are indexed [weighting, detector] and are left out of Newtonsoft
    /// JSON output; the one-dimensional per-weighting arrays are serialized.
    /// </summary>
    [JsonIgnore]
    public float[,] Min { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
    [JsonIgnore]
    public long[,] MinTime { get; set; } = new long[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
    [JsonIgnore]
    public float[,] Max { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
    [JsonIgnore]
    public long[,] MaxTime { get; set; } = new long[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
    [JsonIgnore]
    public float[,] Lwteq { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
    public float[] Peak { get; set; } = new float[SpartanConstants.NumWeightings];
    public long[] PeakTime { get; set; } = new long[SpartanConstants.NumWeightings];
    public MeasHistSpartan_t MeasHist { get; set; }
    public uint Flags { get; set; }
    public long StartTime { get; set; }
    public float RunTime { get; set; }
    public float PauseTime { get; set; }
    public long EndTime { get; set; }
    public uint SRNumber { get; set; }
    public OverloadSpartan_t Overloads { get; set; }
    public float[] CurrentProfile { get; set; } = new float[SpartanConstants.ProfileGraphPoints];
    /// <summary>
    /// Six zeros until AssignPropertiesFromStruct replaces it with the record's Ln data.
    /// </summary>
    public float[] LnValues { get; set; } = new float[6];
    public ObaData48Bins_t ObaData { get; set; }
    public ObaData48Bins2_t ObaData2 { get; set; }
    public SpectraInfo_t FullOctaveSpectra { get; set; }
    public SpectraInfo_t ThirdOctaveSpectra { get; set; }
    public bool IsInitialized { get; set; } = false;

    /// <summary>
    /// Each pass overwrites every per-weighting and per-detector slot, so calling it again on the
    /// same object fully refreshes those arrays; optional parts not present in the new record keep
    /// their earlier values. The work runs synchronously and the returned task is already
    /// completed.
    /// </summary>
    public Task AssignPropertiesFromStruct(ISpartanRecord record, MeasHistSpartan_t measHist)
    {
      MeasHist   = measHist;
      Flags      = measHist.measAnyData.flags;
      StartTime  = measHist.measAnyData.starttime;
      RunTime    = measHist.measAnyData.runtime;
      PauseTime  = measHist.measAnyData.pausetime;
      EndTime    = measHist.measAnyData.endtime;
      SRNumber   = measHist.measAnyData.sound_record;
      Overloads  = measHist.measAnyData.overloads;

      CurrentProfile = measHist.measAnyData.profile;

      var dataArr = measHist.measAnyData.allData;
      for( var freqIndex = 0 ; freqIndex < SpartanConstants.NumWeightings ; freqIndex++ )
      {
        // Detector slot 3 holds the linear sums used for the equivalent level.
        const int linearIndex = 3;
        // The summed level is divided by RunTime before conversion to give a per-run average; a
        // RunTime of zero or less yields GalneRo.InvalidVal instead of dividing.
        Lweq[freqIndex]       = RunTime > 0.0f ? ( dataArr[freqIndex].detector[linearIndex].level / RunTime ).ToDecibels(false) : GalneRo.InvalidVal;
        Peak[freqIndex]       = dataArr[freqIndex].peak.max.ToDecibels(false);
        PeakTime[freqIndex]   = dataArr[freqIndex].peak.tmax;
        // SEL adds the decibel form of RunTime to Lweq, and is computed only when Lweq is above
        // the invalid marker and RunTime is positive; otherwise it is also GalneRo.InvalidVal.
        SEL[freqIndex]        = ( Lweq[freqIndex] > GalneRo.InvalidVal ) && ( RunTime > 0.0f ) ? Lweq[freqIndex] + RunTime.ToDecibels(false) : GalneRo.InvalidVal;

        for( var detIndex = 0 ; detIndex < SpartanConstants.NumDetectors ; detIndex++ )
        {
          Min[freqIndex, detIndex]     = dataArr[freqIndex].detector[detIndex].min.ToDecibels(false);
          MinTime[freqIndex, detIndex] = dataArr[freqIndex].detector[detIndex].tmin;
          Max[freqIndex, detIndex]     = dataArr[freqIndex].detector[detIndex].max.ToDecibels(false);
          MaxTime[freqIndex, detIndex]    = dataArr[freqIndex].detector[detIndex].tmax;

          // Per-detector dose is averaged over RunTime the same way as Lweq, with the same invalid
          // marker when RunTime is not positive.
          Lwteq[freqIndex, detIndex]    = RunTime > 0.0f ? ( dataArr[freqIndex].detector[detIndex].dose / RunTime ).ToDecibels(false) : GalneRo.InvalidVal;
        }
      }

      // Both the record setting and non-null data are required; otherwise LnValues is left as it
      // was.
      if( record.IsLnEnabled() && ( measHist.measLnData.lnData != null ) )
      {
        LnValues = measHist.measLnData.lnData;
      }

      // Both spectra are derived from the same band array, so they are only set together, and only
      // when the record reports band data and the array is non-null.
      if( record.IsObaAvailable() && ( measHist.measObaData.oba != null ) )
      {
        ObaData     = new ObaData48Bins_t { oba      = measHist.measObaData.oba };
        FullOctaveSpectra =  LoadSpectraData(ObaData, record.MeasSettings, ObaBandwidth.FullOctave );
        ThirdOctaveSpectra = LoadSpectraData(ObaData, record.MeasSettings, ObaBandwidth.ThirdOctave);
      }

      // Set last, after all fields above have been assigned.
      IsInitialized = true;
      return Task.CompletedTask;
    }

    /// <summary>
    /// Reinterprets one band layout as the other by serializing the struct to bytes from offset 0
    /// and reading those bytes back as the second type.
    /// </summary>
    private ObaData48Bins2_t ConvertObaDataToObaData2(ObaData48Bins_t obaData)
    {
      var bytes = LDConvert.StructToByteArray(obaData, 0);
      return LDConvert.ByteArrayToStruct<ObaData48Bins2_t>(bytes, 0);
    }

    private SpectraInfo_t LoadSpectraData(ObaData48Bins_t obaData, MeasSettingsSpartan_t measSettings, ObaBandwidth band)
    {
      // For example, FullOctave skips 0 and takes Num821OctaveBins entries, while ThirdOctave
      // skips those Num821OctaveBins entries and takes the next Num821ThirdBins.
      var skip = ObaBandwidth.FullOctave == band ? 0 : SpartanConstants.Num821OctaveBins;
      var take = ObaBandwidth.FullOctave == band ? SpartanConstants.Num821OctaveBins : SpartanConstants.Num821ThirdBins;

      // The configured time weighting picks which detector supplies the max and min spectra below.
      var detTimeIndex = (int) measSettings.OBATimeWeight;

      var spectraInfo = new SpectraInfo_t
      {
        type = ObaBandwidth.FullOctave == band ? SlmConstants.FullOctave : SlmConstants.ThirdOctave,
        bandWidth = (int) band,
        range = 0,
        overallSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.linear.level / RunTime).ToDecibels(true)).ToArray()
      };

      // Only Impulse, Fast and Slow are handled; any other setting leaves maxSpectra and
      // minSpectra at their defaults while overallSpectra is still filled.
      switch(  (DetectorSelect)detTimeIndex )
      {
        case DetectorSelect.Impulse:
          spectraInfo.maxSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.impulse.max).ToDecibels(true)).ToArray();
          spectraInfo.minSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.impulse.min).ToDecibels(true)).ToArray();
          break;
        case DetectorSelect.Fast:
          spectraInfo.maxSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.fast.max).ToDecibels(true)).ToArray();
          spectraInfo.minSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.fast.min).ToDecibels(true)).ToArray();
          break;
        case DetectorSelect.Slow:
          spectraInfo.maxSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.slow.max).ToDecibels(true)).ToArray();
          spectraInfo.minSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.slow.min).ToDecibels(true)).ToArray();
          break;
      }

      return spectraInfo;
    }

    /// <summary>
    /// Same bin selection as the other overload, but this layout stores detectors in an array, so
    /// slot 3 gives the overall spectrum and the time-weighting value is used directly as the
    /// detector index instead of a switch.
    /// </summary>
    private SpectraInfo_t LoadSpectraData( ObaData48Bins2_t obaData, MeasSettingsSpartan_t measSettings, ObaBandwidth band )
    {
      var skip = ObaBandwidth.FullOctave == band ? 0 : SpartanConstants.Num821OctaveBins;
      var take = ObaBandwidth.FullOctave == band ? SpartanConstants.Num821OctaveBins : SpartanConstants.Num821ThirdBins;

      var detTimeIndex  = (int)measSettings.OBATimeWeight;

      var spectraInfo = new SpectraInfo_t
      {
        type = ObaBandwidth.FullOctave == band ? SlmConstants.FullOctave : SlmConstants.ThirdOctave,
        bandWidth = (int)band,
        range = 0,
        overallSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.detector[3].level / RunTime).ToDecibels(true)).ToArray(),
        maxSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.detector[detTimeIndex].max).ToDecibels(true)).ToArray(),
        minSpectra = obaData.oba.Skip(skip).Take(take).Select(v => (v.detector[detTimeIndex].min).ToDecibels(true)).ToArray()
      };

      return spectraInfo;
    }

    public override bool Equals(object obj) => Equals(obj as SpartanInterval);

    /// <summary>
    /// A null argument is never equal, the same instance always is, and a derived type is never
    /// equal to a base instance. The remaining comparison checks header values only, so two
    /// intervals with different level arrays but matching headers compare equal.
    /// </summary>
    public bool Equals(SpartanInterval other)
    {
      if( ReferenceEquals(other, null) ) return false;
      if( ReferenceEquals(this, other) ) return true;
      if( GetType() != other.GetType() ) return false;
      return ( Flags     == other.Flags && StartTime == other.StartTime && RunTime.Equals(other.RunTime) && PauseTime.Equals(other.PauseTime) &&
               EndTime   == other.EndTime && SRNumber == other.SRNumber && Overloads.Equals(other.Overloads) );
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // A Flags value of zero seeds the hash with 1 instead, so the first multiplication by 397
        // still carries a nonzero start; the unchecked block lets both the cast and the
        // multiplications wrap.
        var hashCode = ( Flags > 0u ? (int)Flags : 1 );
        hashCode = ( hashCode * 397 ) ^ StartTime.GetHashCode();
        hashCode = ( hashCode * 397 ) ^ RunTime.GetHashCode();
        hashCode = ( hashCode * 397 ) ^ PauseTime.GetHashCode();
        hashCode = ( hashCode * 397 ) ^ EndTime.GetHashCode();
        hashCode = ( hashCode * 397 ) ^ SRNumber.GetHashCode();
        hashCode = ( hashCode * 397 ) ^ Overloads.GetHashCode();
        return hashCode;
      }
    }

    public static bool operator ==( SpartanInterval left, SpartanInterval right )
    {
      // Two nulls are equal and a null left side never equals a non-null right side; a non-null
      // left side defers to Equals, which handles a null right side.
      if( ReferenceEquals(left, null) )
      {
        return ReferenceEquals(right, null) ? true : false;
      }

      return left.Equals( right );
    }

    public static bool operator !=( SpartanInterval left, SpartanInterval right )
    {
      return !( left == right );
    }
  }
}
