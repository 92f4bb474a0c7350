/*
 * A marker, made of its Content text and its Worksheet string.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMarkerInfo
    {
        string Content { get; set; }

        string Worksheet { get; set; }
    }
}
