/*
 * One RT60 decay, picked by its number, and whether it is left out.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IRt60DecayInfo
    {
        int WhichDecay { get; set; }

        bool Excluded { get; set; }
    }
}
