/*
 * Helpers that adjust a SpartanRecord after an overall section is parsed: setting option bits from
 * its measurement settings, filling in a default model name, and shifting four exchange rate
 * values.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    public class SpartanOverallParserBase : SpartanRecordParser
    {
        /// <summary>
        /// Sets the option bits that match the enabled measurement settings.
        /// </summary>
        protected void CopyOptionsToMeasProps(SpartanRecord dataRec)
        {
            // Options[0] is created before the bits are ORed in; bits are only ever set here,
            // never cleared.
            if (dataRec.Options.Count == 0)
            {
                dataRec.Options.Add(0);
            }

            if (dataRec.MeasSettings.OBAEnable != 0)
            {
                dataRec.Options[0] |= 1u;
            }

            if (dataRec.MeasSettings.EventSoundRecEnable != 0)
            {
                dataRec.Options[0] |= 2u;
            }
        }

        protected virtual string GetModelFromStruct(string modelSource)
        {
            var model = modelSource;

            if (string.IsNullOrEmpty(model))
            {
                // A null or empty model falls back to a fixed default name.
                model = "Spartan 730";
            }
            
            return model;
        }

        /// <summary>
        /// Corrective Rx equations have different exchange rate Enum values. Adjust to match.
        /// </summary>
        protected void AdjustOddballSettings(ISpartanRecord record)
        {
            var ms = record.MeasSettings;
            // Each value rises by 3, so 1 becomes 4; running the method twice adds 6.
            ms.Dos1ExchangeRate += 3;
            ms.Dos2ExchangeRate += 3;
            ms.Dos3ExchangeRate += 3;
            ms.Dos4ExchangeRate += 3;
            // The changed settings are assigned back to the record.
            record.MeasSettings = ms;
        }
    }
}
