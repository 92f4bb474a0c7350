/*
 * Declares the row reads and writes for a sync between the PC's AudCal database and another one.
 * It covers the last sync times of the two sides, the sync history, the entries of a table,
 * updates sent in bulk or per query, and conflict resolution on unique columns. Calls that can
 * fail return a MethodResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Reads and writes the rows of AudCal databases for the sync.
    /// </summary>
    public interface IAudCalDatabaseIo
    {
        Task<ValueTuple<int, int>> GetLastSyncTimes(IAudCalDatabaseComm pc, IAudCalDatabaseComm other);

        /// <summary>
        /// lastSync is nullable, so a sync history can be written without a previous sync time.
        /// </summary>
        Task UpdateSyncHistory(IAudCalDatabaseComm dest, string foreignId, int? lastSync, int timeStamp);

        Task<MethodResponse<JArray>> GetEntries(IAudCalDatabaseComm src, string tableName, string where = null);

        Task<MethodResponse<ValueTuple<int, int>>> SendUpdatesInBulk(IAudCalDatabaseComm dest, string table, IEnumerable<JToken> toCopy, IEnumerable<JToken> toUpdate, AudCalSyncMetrics metrics = null);

        Task<MethodResponse<int>> SendUpdates(IAudCalDatabaseComm dest, string qid, IEnumerable<JToken> changes);

        /// <summary>
        /// Keys the rows of a result by string, giving the dictionary form that PruneChanges takes.
        /// </summary>
        Dictionary<string, JObject> ConvertToDictionary(JArray results, string tableName);

        Task ResolveConflicts(IAudCalDatabaseComm pc, IAudCalDatabaseComm other, string tableName, IList<string> uniqueColumns);

        void PruneChanges(Dictionary<string, JObject> mergeToOther, IDictionary<string, JObject> mergeToPC);
    }
}
