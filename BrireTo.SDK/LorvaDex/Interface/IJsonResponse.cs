/*
 * A raw response that also carries its reply parsed as a JToken.
 */
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IJsonResponse : IRawResponse
    {
        JToken Json { get; set; }
    }
}
