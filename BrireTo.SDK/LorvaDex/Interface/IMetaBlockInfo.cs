/*
 * A long Offset and Length, plus an ExtraInfo string.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMetaBlockInfo
    {
        long Offset { get; set; }

        long Length { get; set; }

        string ExtraInfo { get; set; }
    }
}
