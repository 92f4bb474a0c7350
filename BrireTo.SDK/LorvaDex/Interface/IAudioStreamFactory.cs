using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Opens the data of a sound record as a stream of decoded samples.
    /// </summary>
    public interface IAudioStreamFactory
    {
        IAudioStream GetStream(Stream data);
    }
}
