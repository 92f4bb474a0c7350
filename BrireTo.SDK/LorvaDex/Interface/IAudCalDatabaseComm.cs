using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// One AudCal database (the PC's or a meter's) reached through its connection.
    /// </summary>
    public interface IAudCalDatabaseComm
    {
        string SerialNumber { get; }

        string HldVersion { get; }

        string ModelKey { get; }

        MeterType MeterType { get; }

        /// <summary>
        /// Sends one JSON query and returns the reply (an empty object on failure).
        /// </summary>
        Task<JObject> DbQuery(string query);

        /// <summary>
        /// Sends a bulk body {"items":[...]} and returns the reply (an empty object on failure).
        /// </summary>
        Task<JObject> BulkDbQuery(string query);
    }
}
