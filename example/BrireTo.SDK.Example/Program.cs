/*
 * Picks a translator from the file type TranslatorBase reports for the single argument, runs
 * TranslateFileComplete, and prints the reply followed by one JSON line per record. Exit code 2
 * means a wrong argument count or no translator, 0 means Success or SuccessWithParseError, and 1
 * means anything else.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.Example
{
    /// <summary>
    /// Translates a meter's data file and prints the reply and each record's overall data.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: BrireTo.SDK.Example <data file>");
                return 2;
            }

            Tuple<ServiceReply, IDataFileInfo> result;
            // Slmdl and LDBin both go to SlmTranslator; any other type ends the run before
            // translating.
            switch (TranslatorBase.GetTranslateFileType(args[0]))
            {
                case TranslateType.Spartan:
                    result = new SpartanTranslator().TranslateFileComplete(args[0]);
                    break;
                case TranslateType.Slmdl:
                case TranslateType.LDBin:
                    result = new SlmTranslator().TranslateFileComplete(args[0]);
                    break;
                case TranslateType.Hvm100:
                    result = new Hvm100Translator().TranslateFileComplete(args[0]);
                    break;
                default:
                    Console.Error.WriteLine($"No translator for [{args[0]}]");
                    return 2;
            }

            Console.WriteLine($"{result.Item1.Response}: {result.Item1.Message}");
            foreach (IDataRecordInfo info in result.Item2.RecordList)
            {
                // Overall gives null for an unknown record type, printed as {} so each record
                // keeps one line.
                Console.WriteLine(Overall(info.Record)?.ToString() ?? "{}");
            }
            // A parse error still exits 0, so a partly read file counts as success.
            return result.Item1.Response == ServiceResponse.Success || result.Item1.Response == ServiceResponse.SuccessWithParseError ? 0 : 1;
        }

        /// <summary>
        /// Spartan records build their own JSON, SLM records serialize only AnyData, HVM records
        /// are serialized whole.
        /// </summary>
        private static JObject Overall(object record)
        {
            switch (record)
            {
                case SpartanRecord spartan:
                    return spartan.GetOverallDataJson();
                case SlmRecord slm:
                    return JObject.FromObject(slm.AnyData);
                case HvmRecord hvm:
                    return JObject.FromObject(hvm);
                default:
                    return null;
            }
        }
    }
}
