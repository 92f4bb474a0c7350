/*
 * Serializes SoundRecord values by writing each record's audio to its own file beside the output
 * and putting that file's relative path into the JSON. Each WriteJson call takes the next entry of
 * either the voice list or the audio list, so one instance serves one export, and records must
 * arrive in the same order as those lists. When exporting is off, or the matching list is used up
 * or null, neither JSON nor a file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SoundRecordConverter : JsonConverter<SoundRecord>
    {
        private readonly string _folderName;
        private readonly string _fileName;

        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly bool _exportAudio;

        /// <summary>
        /// _count indexes _audRecs and _voiceRecsCnt indexes _voiceRecs; both only go up.
        /// </summary>
        private uint _count;

        private (string, string, int)[] _audRecs;
        private (string, int)[] _voiceRecs;
        private int _voiceRecsCnt;

        public SoundRecordConverter(IDataStoreProvider dataStoreProvider, string baseName, bool exportAudio, (string, string, int)[] audRecs, (string, int)[] voiceRecs)
        {
            _fileName = Path.GetFileName(baseName);
            _folderName = Path.GetDirectoryName(baseName);

            _count = 0;
            _voiceRecsCnt = 0;

            _dataStoreProvider = dataStoreProvider;
            _exportAudio = exportAudio;
            _audRecs = audRecs;
            _voiceRecs = voiceRecs;
        }

        public override void WriteJson(JsonWriter writer, SoundRecord value, JsonSerializer serializer)
        {
            if (_exportAudio)
            {
                string baseFileName = Path.GetFileNameWithoutExtension(_fileName);
                string tabPrefix = null;
                string suffix = null;
                string timeStamp = null;

                // Negative Ids take the next voice entry, and all others take the next audio
                // entry. Example with baseName out/rec.json: the voice entry (A, 12) gives suffix
                // _A, prefix _voice- and stamp 12; the audio entry (T, B, 5) gives suffix _B,
                // prefix _T- and stamp 5.
                if (value.Id < 0 && _voiceRecsCnt < _voiceRecs?.Length)
                {
                    tabPrefix = "_voice-";
                    suffix = "_" + _voiceRecs[_voiceRecsCnt].Item1;
                    timeStamp = _voiceRecs[_voiceRecsCnt].Item2.ToString();
                    _voiceRecsCnt++;
                }
                else if (value.Id >= 0 && _count < _audRecs?.LongLength)
                {
                    tabPrefix = "_" + _audRecs[_count].Item1 + "-";
                    suffix = "_" + _audRecs[_count].Item2;
                    timeStamp = _audRecs[_count].Item3.ToString();
                    _count++;
                }

                if (tabPrefix != null)
                {
                    // Wave maps to wav, Ogg to ogg, and any other format to raw. Continuing the
                    // example, the files are rec_SR/rec_A_voice-12.wav and rec_SR/rec_B_T-5.ogg
                    // under out, and the JSON holds only the relative part.
                    string extension = value.Format == AudioFormat.Wave ? "wav" : (value.Format == AudioFormat.Ogg ? "ogg" : "raw");
                    string relativeAudioPath = Path.Combine(baseFileName + "_SR", baseFileName + suffix + tabPrefix + timeStamp + "." + extension);
                    string absAudioPath = Path.Combine(_folderName, relativeAudioPath);

                    writer.WriteStartObject();
                    writer.WritePropertyName("DataStream");
                    writer.WriteValue(relativeAudioPath);
                    writer.WriteEndObject();

                    // The first call creates the rec_SR folder; later calls find it already there
                    // and go on.
                    Directory.CreateDirectory(Path.GetDirectoryName(absAudioPath));

                    // Create truncates, so a longer file already at this path does not keep
                    // its old trailing bytes.
                    using (Stream fStream = _dataStoreProvider.GetStream(absAudioPath, FileMode.Create))
                    {
                        Stream dataStream = value.DataStream;
                        long position = dataStream.Position;

                        try
                        {
                            // Copying starts at byte 0 whatever the caller's position was, so the
                            // whole recording is written.
                            dataStream.Position = 0;

                            //wave data without a RIFF header gets one put in front
                            if (value.Format == AudioFormat.Wave)
                            {
                                byte[] temp = dataStream.ReadBytes(4);
                                bool needsHeader = false;

                                // Only the first four bytes are checked. The stream is rewound
                                // afterwards so the copy still includes them.
                                if (System.Text.Encoding.ASCII.GetString(temp) != "RIFF")
                                {
                                    needsHeader = true;
                                }

                                dataStream.Position = 0;

                                if (needsHeader)
                                {
                                    // The header is built from the record's sample rate, channels,
                                    // bit depth and DataSize, and is read ahead of the original
                                    // data.
                                    dataStream = new ConcatenatedStream()
                                    {
                                        { WaveAudio.CreateHeader(value.SampleRate, value.Channels, value.NumBitsPerSample, value.DataSize) },
                                        dataStream
                                    };
                                }
                            }

                            dataStream.CopyTo(fStream);
                            fStream.Flush();
                        }
                        finally
                        {
                            dataStream.Position = position;
                        }
                    }
                }
            }
        }

        public override SoundRecord ReadJson(JsonReader reader, Type objectType, SoundRecord existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
