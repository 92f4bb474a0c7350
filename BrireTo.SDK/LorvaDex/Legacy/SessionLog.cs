using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The session log of an SLM record: its entries and its voice and audio records.
    /// </summary>
    public class SessionLog
    {
        public List<SessionLog_t> RunRecords { get; } = new List<SessionLog_t>();
        public List<SoundRecord> VoiceData { get; } = new List<SoundRecord>();
        public List<SoundRecord> AudioData { get; } = new List<SoundRecord>();

        public void AddRunRecord(SessionLog_t entry)
        {
            RunRecords.Add(entry);
        }
    }
}
