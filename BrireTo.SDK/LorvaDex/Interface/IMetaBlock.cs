using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A block of the metadata trailer, known by its tag.
    /// </summary>
    public interface IMetaBlock
    {
        BlockTag BlockTag { get; set; }
    }
}
