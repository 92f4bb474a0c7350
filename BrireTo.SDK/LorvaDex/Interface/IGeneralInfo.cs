/*
 * The user, location, job description and note strings kept as general metadata.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IGeneralInfo
    {
        string User { get; set; }

        string Location { get; set; }

        string JobDescription { get; set; }

        string Note { get; set; }
    }
}
