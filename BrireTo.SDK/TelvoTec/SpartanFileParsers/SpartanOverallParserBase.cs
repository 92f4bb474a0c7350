using System;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    public class SpartanOverallParserBase : SpartanRecordParser
    {
        /// <summary>
        /// Exchange-rate ids below this value are the original ids (0 for 3 dB), which the plus 3
        /// shift turns into the dB values that the record and RevertExchangeRateAdjustment work
        /// with; ids above it already are dB values. Ids all equal to it are decided by the
        /// configuration and the version.
        /// </summary>
        private const ExchangeRateId_t OddballExchangeRateLimit = (ExchangeRateId_t)3;

        protected void CopyOptionsToMeasProps(SpartanRecord dataRec)
        {
            // Options[0] holds the option bit flags, so an empty list gets one zero entry before
            // bits are OR-ed in.
            if (dataRec.Options.Count == 0)
            {
                dataRec.Options.Add(0);
            }

            // Maybe counts as enabled; only an explicit No leaves the bit clear.
            if ((int)dataRec.MeasSettings.OBAEnable != (int)TriState.No)
                dataRec.Options[0] |= (uint) SpartanOptionId.OBARecording;
            if ((int)dataRec.MeasSettings.EventSoundRecEnable != (int)TriState.No)
                dataRec.Options[0] |= (uint) SpartanOptionId.EventSoundRecording;
        }

        protected virtual string GetModelFromStruct(string modelSource)
        {
            var model = modelSource;
            if (string.IsNullOrEmpty(model))
                model = "Spartan 730";
            return model;
        }

        protected void AdjustOddballSettings(ISpartanRecord record)
        {
            var meas = record.MeasSettings;

            // Yes means rates are left as stored, No means every rate is shifted by 3, and Maybe
            // means the shown checks could not decide.
            var detectedGate = TriState.Maybe;
            if (meas.Dos1ExchangeRate < OddballExchangeRateLimit || 
                meas.Dos2ExchangeRate < OddballExchangeRateLimit || 
                meas.Dos3ExchangeRate < OddballExchangeRateLimit ||
                meas.Dos4ExchangeRate < OddballExchangeRateLimit)
                detectedGate = TriState.No;
            else if (meas.Dos1ExchangeRate > OddballExchangeRateLimit || 
                     meas.Dos2ExchangeRate > OddballExchangeRateLimit || 
                     meas.Dos3ExchangeRate > OddballExchangeRateLimit ||
                     meas.Dos4ExchangeRate > OddballExchangeRateLimit)
                detectedGate = TriState.Yes;
            else if (meas.Dos1ConfigSelect != (int)MeasConfig.Custom || 
                     meas.Dos2ConfigSelect != (int) MeasConfig.Custom || 
                     meas.Dos3ConfigSelect != (int)MeasConfig.Custom || 
                     meas.Dos4ConfigSelect != (int)MeasConfig.Custom)
                detectedGate = TriState.No;

            if (detectedGate == TriState.Maybe)
            {
                // Version strings are compared exactly, so only "5.1.0" goes on to the file name
                // check.
                if (record.MetaRec.Version != "5.1.0")
                {
                    //If it's not 5.1, then is doesn't need any fixup.
                    detectedGate = TriState.Yes;
                }
                else
                {
                    detectedGate = TriState.No;
                    //It's 5.1.0, so gotta check to see if this is the "odd ball" instrument that has the wrong exchange 
                    //rates to get the note on test title card
                    //Check to see if this is one of the odd balls based on the serial number.
                    var match = Regex.Match(record.DataFileName, @"(\d\d)(\d\d)(\d\d)\d\d.ld7", RegexOptions.IgnoreCase);
                    if (match.Success &&
                        int.TryParse(match.Groups[1].Value, out var suspect3) &&
                        int.TryParse(match.Groups[2].Value, out var suspect2) &&
                        int.TryParse(match.Groups[3].Value, out var suspect1))
                    {
                        var measTime = GalneRo.Epoch.AddSeconds(record.StartTimeSeconds);
                        // When those digits match the measurement start date the result stays
                        // Maybe, so the rates are left as stored.
                        if (measTime.Year % 100 == suspect3 &&
                            measTime.Month == suspect2 &&
                            measTime.Day == suspect1)
                        {
                            detectedGate = TriState.Maybe;
                        }
                    }
                }
            }

            if (detectedGate == TriState.No)
            {
                // Each rate moves up three ids, e.g. id 0 becomes id 3.
                meas.Dos1ExchangeRate += 3;
                meas.Dos2ExchangeRate += 3;
                meas.Dos3ExchangeRate += 3;
                meas.Dos4ExchangeRate += 3;
            }

            // MeasSettings is a struct copy, so the changes only take effect once assigned back.
            record.MeasSettings = meas;
        }

        protected void ApplyCorrectOshaStandards(ISpartanRecord record)
        {
            //If the records is labeled as having the OSHA standard but
            //has the incorrect criterion defined, enforce the mandatory criterion level
            var meas = record.MeasSettings;

            // Every dosimeter using this configuration gets the fixed criterion level, whatever
            // level was stored.
            if (meas.Dos1ConfigSelect == (int)MeasConfig.PreWarnOSHA)
                meas.Dos1CriterionLevel = SpartanConstants.OshaHcCriterionLevel;

            if (meas.Dos2ConfigSelect == (int)MeasConfig.PreWarnOSHA)
                meas.Dos2CriterionLevel = SpartanConstants.OshaHcCriterionLevel;

            if (meas.Dos3ConfigSelect == (int)MeasConfig.PreWarnOSHA)
                meas.Dos3CriterionLevel = SpartanConstants.OshaHcCriterionLevel;

            if (meas.Dos4ConfigSelect == (int)MeasConfig.PreWarnOSHA)
                meas.Dos4CriterionLevel = SpartanConstants.OshaHcCriterionLevel;

            record.MeasSettings = meas;
        }

        /// <summary>
        /// This overload always shifts, skipping the checks, and returns the changed copy rather
        /// than writing to any record.
        /// </summary>
        protected MeasSettingsSpartan_t AdjustOddballSettings(MeasSettingsSpartan_t meas)
        {
            meas.Dos1ExchangeRate += 3;
            meas.Dos2ExchangeRate += 3;
            meas.Dos3ExchangeRate += 3;
            meas.Dos4ExchangeRate += 3;

            return meas;
        }
    }
}
