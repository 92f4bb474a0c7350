using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A link to a meter's (or the helper's) SDK endpoint: one query, with an optional body, and
    /// the reply parsed as JSON.
    /// </summary>
    public interface ILDConnection
    {
        /// <summary>
        /// Sends the query (path and query string, e.g. "/sdk?func=dbquery"), with body as the
        /// request content when given, and returns the reply; Success is false when the meter
        /// refused or could not be reached.
        /// </summary>
        Task<JsonResponse> GetJsonAsync(string query, byte[] body = null);
    }
}
