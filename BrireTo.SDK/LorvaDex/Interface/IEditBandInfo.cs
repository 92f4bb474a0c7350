/*
 * An edit band, known only by its settable integer Id.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IEditBandInfo
    {
        int Id { get; set; }
    }
}
