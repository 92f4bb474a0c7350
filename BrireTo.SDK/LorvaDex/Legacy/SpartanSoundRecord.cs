using System.IO;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One sound recording of a Spartan file, as a WAV stream.
    /// </summary>
    public class SpartanSoundRecord
    {
        public Stream DataStream { get; set; }

        public SpartanSoundRecord(Stream dataStream)
        {
            DataStream = dataStream;
        }
    }
}
