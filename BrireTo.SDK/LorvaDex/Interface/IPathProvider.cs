/*
 * Gives the folders and file paths the SDK uses, each returned as a string. It covers meter data,
 * program data, logs, legacy and current setups, firmware, docs, data, locale and Hld resources.
 * Most methods take a file name, filter or language, and several default that argument to an empty
 * string.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The folders of the SDK's files.
    /// </summary>
    public interface IPathProvider
    {
        string GetPathToMeterData();

        string ProgDataMisc(string fileName = "");

        string ProgDataPath(string fileName);

        string ProgDataPcbRoot(string fileName);

        string Logs(string fileName);

        string LegacySetups(string fileName, MeterType meterType = MeterType.M831C);

        string Firmware(string filter = "");

        string Docs(string fileName = "");

        string Misc(string fileName);

        string Setups(string fileName);

        string Data(string fileName);

        string VersionedFileIndexPath();

        string Locale(string lang = "");

        string Hld(string fileName);

        string HldResource(string fileName = "");
    }
}
