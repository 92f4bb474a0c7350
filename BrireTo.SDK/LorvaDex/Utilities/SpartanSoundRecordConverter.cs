/*
 * Serializes SpartanSoundRecord values as a relative path string while writing their audio to a
 * .wav file in a _SR folder beside the output, and reads such paths back into records. The
 * timestamps come from CreateAudioRecordTimeStampsArray, one per SoundRec session-log entry. The
 * i-th WriteJson call uses the i-th timestamp, so records must be written in session-log order and
 * must not outnumber the timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SpartanSoundRecordConverter : JsonConverter<SpartanSoundRecord>
    {
        private string _folderName;
        private string _fileName;

        private uint _count;

        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly bool _exportAudio;
        private readonly string[] _timeStamps;

        public SpartanSoundRecordConverter(IDataStoreProvider dataStoreProvider, string baseName, bool exportAudio, string[] timeStamps)
        {
            _fileName = Path.GetFileName(baseName);
            _folderName = Path.GetDirectoryName(baseName);
            _dataStoreProvider = dataStoreProvider;
            _exportAudio = exportAudio;
            _timeStamps = timeStamps;
        }

        public override void WriteJson(JsonWriter writer, SpartanSoundRecord value, JsonSerializer serializer)
        {
            if(_exportAudio)
            {
                string baseFileName = Path.GetFileNameWithoutExtension(_fileName);
                string relativeFolderPath = baseFileName + "_SR";

                // The timestamp is read before ++_count, so file numbers start at 1. Example:
                // baseName out/run.json and a first timestamp of 14.05.09 give
                // run_SR/run_14.05.09_SOUND.1.wav.
                string relativeAudioPath = Path.Combine(relativeFolderPath, baseFileName + "_" + _timeStamps[_count] + "_" + "SOUND." + (++_count) + ".wav");
                string absAudioPath = Path.Combine(_folderName, relativeAudioPath);

                writer.WriteValue(relativeAudioPath);

                // The stream's position is put back in finally, even when creating the folder or
                // copying throws.
                long position = value.DataStream.Position;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(absAudioPath));

                    value.DataStream.Position = 0;

                    using (Stream fStream = _dataStoreProvider.GetStream(absAudioPath, FileMode.Create))
                    {
                        value.DataStream.CopyTo(fStream);
                        fStream.Flush();
                    }
                }
                finally
                {
                    value.DataStream.Position = position;
                }
            }
        }

        public override SpartanSoundRecord ReadJson(JsonReader reader, Type objectType, SpartanSoundRecord existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            SpartanSoundRecord output = null;

            // Runs only when no existing value is supplied. The token must be the relative path
            // string; a null record is returned when the file is missing or its path resolves
            // outside the folder.
            if (!hasExistingValue)
            {
                string fileName = Path.Combine(_folderName, (string)reader.Value);

                if (IsInsideFolder(fileName) && _dataStoreProvider.Exists(fileName))
                {
                    output = new SpartanSoundRecord(_dataStoreProvider.GetStream(fileName, FileMode.OpenOrCreate));
                }
            }

            return output;
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets exactly one trailing separator, so
        /// out/../x.wav fails and a sibling such as out2/a.wav does not match out/. An empty folder
        /// means the current directory, and the comparison is case-sensitive.
        /// </summary>
        private bool IsInsideFolder(string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_folderName) ? "." : _folderName)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);

            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        public static string[] CreateAudioRecordTimeStampsArray(SpartanRecord spartanRec)
        {
            List<string> retVal = new List<string>();

            foreach(SessionLogEntry_t slLog in spartanRec.SessionLog)
            {
                if(slLog.TypeId == SpartanSLogType.SoundRec)
                {
                    // Seconds after GalneRo.Epoch, formatted as hours.minutes.seconds, the form
                    // used in the file names.
                    retVal.Add(GalneRo.Epoch.AddSeconds(slLog.Timestamp).ToString("HH.mm.ss"));
                }
            }

            return retVal.ToArray();
        }
    }
}
