namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The decoded samples of a sound record, read as bytes of SampleSize per sample.
    /// </summary>
    public interface IAudioStream
    {
        /// <summary>
        /// Bytes per sample.
        /// </summary>
        int SampleSize { get; }

        /// <summary>
        /// Bytes of decoded sample data.
        /// </summary>
        long Length { get; }

        int Read(byte[] buffer, int offset, int count);
    }
}
