/*
 * The metadata entry of one sound record; it adds nothing to IMetaBlockInfo.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ISoundRecordInfo : IMetaBlockInfo
    {
    }
}
