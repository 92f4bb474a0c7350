namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Marks a marshalled struct that LDConvert turns into bytes and back.
    /// </summary>
    public interface ISupportByteArrayConversion
    {
    }
}
