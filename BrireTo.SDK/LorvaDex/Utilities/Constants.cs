/*
 * Declares an empty public class that holds no constants or other members.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class Constants
    {
    }
}
