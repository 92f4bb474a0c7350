/*
 * Anything that carries a settable integer Id.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHasId
    {
        int Id { get; set; }
    }
}
