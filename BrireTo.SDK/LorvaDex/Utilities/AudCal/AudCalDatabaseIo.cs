using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDStrings.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    /// <summary>
    /// Class that handles the AudCal Database class.
    /// </summary>
    public class AudCalDatabaseIo : IAudCalDatabaseIo
    {
        /// <summary>
        /// Our connection to the ZennoFen DLL.
        /// </summary>
        private readonly ILdEnvironment _ldEnvironment;

        /// <summary>
        /// The log file for which to write logs to.
        /// </summary>
        private ILogFile _log;

        /// <summary>
        /// The tables in which reference either the Models or Manufacturers table.
        /// </summary>
        private readonly string[] _tablesReferencingModelsAndManufacturers = { "Meters", "Preamps", "Couplers", "Mastoids", "Microphones", "Calibrators", "Transducers", "Audiometers" };

        /// <summary>
        /// Constructor for the AudCalDatabaseIo class.
        /// </summary>
        /// <param name="ldEnvironment">The ZennoFen DLL LDEnvironment interface to get access to the logging.</param>
        /// <param name="logProvider">The logProvider to generate our log file for us.</param>
        public AudCalDatabaseIo(ILogProvider logProvider, ILdEnvironment ldEnvironment)
        {
            _log = logProvider.GetLog(LogType.AudCalDbSync);
            _ldEnvironment = ldEnvironment;
        }
        #region Aud Cal Database Methods

        /// <summary>
        /// To get when we last synced with the other AudCal Database.
        /// </summary>
        /// <param name="pc">The PC we are using to sync with.</param>
        /// <param name="other">Either db01 or Bluetooth.</param>
        /// <returns>The last time both AudCalDatabase's last synced.</returns>
        public async Task<ValueTuple<int, int>> GetLastSyncTimes(IAudCalDatabaseComm pc, IAudCalDatabaseComm other)
        {
            //The the SyncHistory tables.
            MethodResponse<JArray> pcResult = await GetEntries(pc, "SyncHistory", $"ForeignId=\"{other.SerialNumber?.Replace("\"", "\"\"")}\"");
            // Double quotes inside the serial number are doubled so the value stays inside the
            // quoted where clause.
            MethodResponse<JArray> otherResult = await GetEntries(other, "SyncHistory", $"ForeignId=\"{pc.SerialNumber?.Replace("\"", "\"\"")}\"");

            //Extract the two sync times, if failure it will return zero.
            return ((int)pcResult.ErrorCode == 0 ?(int)pcResult.Data[0]["SyncTime"]: 0, (int)otherResult.ErrorCode == 0 ? (int)otherResult.Data[0]["SyncTime"] : 0);
        }

        /// <summary>
        /// Writes timeStamp as the sync time for foreignId. It updates the existing row when
        /// lastSync is positive and creates a new one when it is null or 0.
        /// </summary>
        public async Task UpdateSyncHistory(IAudCalDatabaseComm dest, string foreignId, int? lastSync, int timeStamp)
        {
            JObject query = new JObject();
            query["args"] = new JObject();

            query["args"]["SyncTime"] = timeStamp;

            //If there was a previous sync query the history to update.
            if (lastSync.HasValue && lastSync > 0)
            {
                query["qid"] = "uSyncHistory";
                query["where"] = $"ForeignId=\"{foreignId?.Replace("\"", "\"\"")}\"";
            }
            //Otherwise create a new SyncHistory.
            else
            {
                query["qid"] = "cSyncHistory";
                query["args"]["ForeignId"] = foreignId;
            }

            await dest.DbQuery(query.ToString(Formatting.None));
        }

        /// <summary>
        /// Get all the records of an AudCal database table.
        /// </summary>
        /// <param name="src">The database source to request the records.</param>
        /// <param name="tableName">The name of the table we wish to get all the records of.</param>
        /// <param name="where">An optional parameter that will be used to get specific records.</param>
        /// <returns>A response that contains the records of the table.</returns>
        public async Task<MethodResponse<JArray>> GetEntries(IAudCalDatabaseComm src, string tableName, string where = null)
        {
            MethodResponse<JArray> result = default;
            LDError resultCode = LDError.Success;
            JObject query = new JObject();
            JArray entries = new JArray();

            query["qid"] = $"r{tableName}";

            if (!string.IsNullOrEmpty(where))
            {
                query["where"] = where;
            }

            do
            {
                JObject response = await src.DbQuery(query.ToString(Formatting.None));
            
                if (response == null)
                {
                    resultCode = LDError.IoErrorIoError;
                    result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecords, tableName, src.ModelKey));
                    _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} No response");
                }
                else if (response.ContainsKey("Results"))
                {
                    // The cast throws if a response has Results but no ResultCode.
                    resultCode = (LDError)(int)response["ResultCode"];

                    if (resultCode >= 0)
                    {
                        JToken results = response?["Results"]?[tableName];
                        if (results != null)
                        {
                            foreach (JToken item in results)
                            {
                                entries.Add(item);
                            }
                        }
                        // Each page asks for all rows after the ones already collected, so the
                        // next round trip continues where this one stopped. For example, after 50
                        // rows the limit becomes "-1 OFFSET 50".
                        query["limit"] = "-1 OFFSET " + entries.Count.ToString();
                    }
                    else
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecords, tableName, src.ModelKey));
                        _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} {resultCode}");
                    }
                }
                else if (response.TryGetValue("DBError", out JToken dbError))
                {
                    resultCode = LDError.IoErrorIoError;
                    result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecordsWithError, tableName, src.ModelKey, dbError.ToString()));
                    _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} {dbError}");
                }
            } while (resultCode == LDError.IoErrorMoreData);

            // Data is set only on plain success. An empty table then reports NoData rather than
            // Success.
            if (resultCode == LDError.Success)
            {
                result.Data = entries;
                result.ErrorCode = entries.Count == 0 ? AudCalErrorCode.NoData : AudCalErrorCode.Success;
            }

            return result;
        }

        /// <summary>
        /// Builds one bulk body from the enumerator's current position onward, so the caller must
        /// have called MoveNext first. It returns true once the enumerator is exhausted. When no
        /// item fits, body is empty.
        /// </summary>
        public bool GenerateJson(string table, IEnumerator<JToken> input, out int copyCounter, out int updateCounter, out string body)
        {
            string jsonOpen = "{\"items\":[";
            string jsonClose = "]}";
            bool isFirst = true;
            bool careAboutCount = true;
            bool somethingExists = false;
            bool done = false;
            copyCounter = 0;
            updateCounter = 0;
            int iterationCount = 0;
            body = string.Empty;

            System.Text.StringBuilder builder = new System.Text.StringBuilder(512000);
            builder.Append(jsonOpen);

            do
            {
                string nextItem = input.Current.ToString(Formatting.None);
                iterationCount++;

                // A batch closes once the next item would bring it to 512000 characters or more,
                // or on the 200th item looked at; that item stays Current for the next call. With
                // items of 4000 characters each, a batch holds 127: the buffer starts at 10
                // characters, reaches 508136 after 127 items plus commas, and a 128th would make
                // 512137.
                if ((builder.Length + nextItem.Length + 1) < 512000 && iterationCount < 200)
                {
                    if (isFirst)
                        isFirst = false;
                    else
                        builder.Append(",");

                    // Queries are counted by their qid prefix, "c" for create and anything else
                    // for update. SendUpdatesInBulk matches these counts against the results the
                    // bulk call returns.
                    if (((string)input.Current["qid"]).StartsWith("c"))
                    {
                        copyCounter += 1;
                    }
                    else
                    {
                        updateCounter += 1;
                    }
                    builder.Append(nextItem);
                    somethingExists = true;
                    done = !input.MoveNext();
                }
                else
                {
                    careAboutCount = false;
                }

            } while (careAboutCount && !done);
            builder.Append(jsonClose);

            // A body with no items comes back as an empty string so the caller skips sending it.
            body = somethingExists ? builder.ToString() : string.Empty;
            return done;
        }

        public async Task<MethodResponse<ValueTuple<int, int>>> SendUpdatesInBulk(IAudCalDatabaseComm dest, string table, IEnumerable<JToken> toCopy, IEnumerable<JToken> toUpdate, AudCalSyncMetrics metrics = null)
        {
            MethodResponse<ValueTuple<int, int>> result = default;
            int totalCopied = 0;
            int totalUpdated = 0;

            // Creates are placed ahead of updates in one lazy sequence, so batches send every copy
            // before any update.
            IEnumerable<JObject> database =
                (from update in toCopy select new JObject { ["qid"] = "c" + table, ["args"] = update })
                .Concat(
                from update in toUpdate select new JObject { ["qid"] = "u" + table, ["args"] = update });

            IEnumerator<JObject> hopper = database.GetEnumerator();

            if (hopper.MoveNext())
            {
                string body = string.Empty;
                bool done = false;

                do
                {
                    done = GenerateJson(table, hopper, out int copied, out int updated, out body);

                    if (!string.IsNullOrEmpty(body))
                    {
                        JObject response = await dest.BulkDbQuery(body);
                        if (response == null)
                        {
                            result.AppendErrorMessage(string.Format(Resources.GIDS_ErrorWritingUpdates, table, dest.ModelKey));
                            _log.Write(LogLevel.Error, () => $"GetEntries: {dest.ModelKey} {table} No response");
                        }
                        else if (response.ContainsKey("DbResults") && response.TryGetValue("DbResults", out JToken jresult))
                        {
                            //Use a JArray to iterate through the results returned by the bulk operations, and to figure out how many records
                            //were updated or copied.
                            if (jresult is JArray list)
                            {
                                // Each result consumes one expected copy (newId) or one expected
                                // update (affected) from this batch. Results beyond the expected
                                // counts fall through to the error or warning branches.
                                foreach (JObject jitem in list)
                                {
                                    //If the item contains a new id, then we must have successfully copied it.
                                    if (jitem.ContainsKey("newId") && copied > 0)
                                    {
                                        copied--;
                                        totalCopied++;
                                    }
                                    //Otherwise it should contain the key for affected to displsay the number of records that were affected
                                    //by the query.
                                    else if (jitem.ContainsKey("affected") && updated > 0)
                                    {
                                        updated--;
                                        totalUpdated++;
                                    }
                                    //If it contains neither, then the query must have failed.
                                    else if (response.TryGetValue("DBError", out JToken dbError))
                                    {
                                        result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToWriteRecordsWithError, table, dest.ModelKey, dbError.ToString()));
                                        _log.Write(LogLevel.Error, () => $"SendUpdates: {dbError}");
                                    }
                                    //Something went wrong in the sync function and it is synced wrong.
                                    else
                                    {
                                        _log.Write(LogLevel.Warning, "Bulk Update: Number of copied and updates did not match what was expected.");
                                    }
                                }
                            }
                        }
                    }
                } while (!done);                    
            }

            result.Data = (totalCopied, totalUpdated);
            return result;
        }

        public async Task<MethodResponse<int>> SendUpdates(IAudCalDatabaseComm dest, string qid, IEnumerable<JToken> changes)
        {            
            MethodResponse<int> result = default;

            //If there are any changes, then send them.
            if (changes != null)
            {
                JObject query = new JObject();

                query["qid"] = qid;

                // The first character of qid is the operation letter, so the rest is the table
                // name, for example "uModels" gives "Models".
                string tableName = qid.Substring(1);

                foreach (JToken change in changes)
                {
                    query["args"] = change;

                    JObject response = await dest.DbQuery(query.ToString());

                    if (response == null)
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_ErrorWritingUpdates, tableName, dest.ModelKey));
                        _log.Write(LogLevel.Error, () => $"GetEntries: {dest.ModelKey} {tableName} No response");
                    }
                    else if (response.ContainsKey("Success"))
                    {
                        // Data counts only responses that report Success. No response or a DBError
                        // adds a message instead.
                        result.Data++;
                    }
                    else if (response.TryGetValue("DBError", out JToken error))
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToWriteRecordsWithError, tableName, dest.ModelKey, error.ToString()));
                        _log.Write(LogLevel.Error, () => $"SendUpdates: {error}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Converts records from a JArray into a Dictionary object.
        /// </summary>
        /// <param name="results">The JArray to convert.</param>
        /// <param name="tableName">The table name to use for custom keys in certain tables.</param>
        /// <returns>The records keyed by their table key.</returns>
        public Dictionary<string, JObject> ConvertToDictionary(JArray results, string tableName)
        {
            //Conver the JObject
            Dictionary<string, JObject> dict = new Dictionary<string, JObject>();

            if (results != null)
            {
                foreach (JObject item in results)
                {
                    string key = GetKeyForTable(tableName, item);

                    // Add throws if two records give the same key.
                    dict.Add(key, item);
                }
            }

            return dict;
        }

        /// <summary>
        /// Gets the dictionary key of an item in a table.
        /// </summary>
        /// <param name="tableName">Name of table to get the key.</param>
        /// <param name="item">The item to get the key for.</param>
        /// <returns>The key.</returns>
        public string GetKeyForTable(string tableName, JObject item)
        {
            string key = string.Empty;

            //If the table is one of these two, it does not have a single number ID.
            switch (tableName)
            {
                // These tables have no single Id. The key joins the two Ids with a dash, for
                // example "12-7".
                case "EquipmentUsedInTests":
                    key = $"{item["TestResultId"]}-{item["EquipmentId"]}"; 
                    break;
                case "MastoidCouplerResponseXref":
                    key = $"{item["MastoidId"]}-{item["CouplerId"]}";
                    break;
                default:
                    key = item["Id"].ToString();
                    break;
            }            

            return key;
        }

        /// <summary>
        /// Resolve conflicting entries.
        /// </summary>
        /// <param name="pc">The Pc to write to.</param>
        /// <param name="other">The other db.</param>
        /// <param name="tableName">The name of the table to sync.</param>
        /// <param name="uniqueColumns">The columns that must be unique.</param>
        public async Task ResolveConflicts(IAudCalDatabaseComm pc, IAudCalDatabaseComm other, string tableName, IList<string> uniqueColumns)
        {
            // Drops the table name's last letter to form the reference column, for example
            // "Models" becomes "ModelId" and "Manufacturers" becomes "ManufacturerId".
            string columnName = $"{tableName.Substring(0, tableName.Length - 1)}Id";

            MethodResponse<JArray> set1 = await GetEntries(pc, tableName, null);
            MethodResponse<JArray> set2 = await GetEntries(other, tableName, null);

            Dictionary<string, JObject> dictSet1 = ConvertToDictionary((JArray)set1, tableName);
            Dictionary<string, JObject> dictSet2 = ConvertToDictionary((JArray)set2, tableName);

            Dictionary<string, JObject> uniqueToObj = new Dictionary<string, JObject>();

            // Unique column values are joined with no separator, so "ab"+"c" and "a"+"bc" give the
            // same key.
            Func<JObject, string> makeKey = (jobj) =>
            {
                string merged = "";

                foreach (string column in uniqueColumns)
                {
                    merged += jobj[column].ToString();
                }

                return merged;
            };

            foreach (KeyValuePair<string, JObject> kvp in dictSet1)
            {
                // Add throws if two PC records share the same unique column values.
                uniqueToObj.Add(makeKey(kvp.Value), kvp.Value);
            }
            
            foreach (KeyValuePair<string, JObject> kvp in dictSet2)
            {
                string key = makeKey(kvp.Value);

                //If both dictionaries contain a record for the same key, and the ids don't match.
                if(uniqueToObj.ContainsKey(key) && (string)uniqueToObj[key]["Id"] != (string)kvp.Value["Id"])
                {
                    //Figure out which record was created first
                    IAudCalDatabaseComm dbToWrite = null;
                    JObject jobj = null;

                    string idToReplace = null;

                    // The earlier CreatedOn wins. The losing database receives the older record
                    // and has its own duplicate replaced. Equal or missing dates send the PC
                    // side's duplicate for replacement.
                    if ((int?)uniqueToObj[key]["CreatedOn"] < (int?)kvp.Value["CreatedOn"])
                    {
                        dbToWrite = other;
                        jobj = uniqueToObj[key];
                        idToReplace = (string)kvp.Value["Id"];
                    }
                    else
                    {
                        dbToWrite = pc;
                        jobj = kvp.Value;
                        idToReplace = (string)uniqueToObj[key]["Id"];
                    }

                    await UpdateReferences(dbToWrite, _tablesReferencingModelsAndManufacturers, tableName, columnName, idToReplace, jobj);
                }
            }
        }

        /// <summary>
        /// Runs in order: rename the old record, create the kept record with its own Id, repoint
        /// references in every listed table, then delete the old record. Each step after the first
        /// runs only if the one before succeeded. The kept record is created before references
        /// move, so they never point at a missing Id. The return value reflects only the last step
        /// that ran.
        /// </summary>
        public async Task<bool> UpdateReferences(IAudCalDatabaseComm dest, IEnumerable<string> tables, string referencedTable, string name, string oldId, JObject newItem)
        {
            JObject query = new JObject
                {
                    ["qid"] = "u" + referencedTable,
                    ["where"] = "Id=" + oldId
                };
            // The old record is renamed first, with a replacement stamp, so its Name is distinct
            // from the copy created next.
            query["args"] = new JObject { ["Name"] = newItem["Name"]?.ToString() + " Replaced:" + _ldEnvironment.Now.ToString("yyyy-MM-dd HH:mm:ss") };

            JObject result = await dest.DbQuery(query.ToString(Formatting.None));

            //Update the record to say that its been replaced.
            if ((bool?)result?["Success"] == true) //If successful, do the next step.
            {
                query = new JObject { ["qid"] = "c" + referencedTable, ["args"] = newItem };

                result = await dest.DbQuery(query.ToString(Formatting.None));

                if (result?.ContainsKey("Success") == true)
                {
                    //Update any record in the tables that are in to reference the id to the other id.
                    query = new JObject { ["where"] = name + "=" + oldId, ["args"] = new JObject() { [name] = newItem["Id"] } };
                    
                    foreach(string table in tables)
                    {
                        query["qid"] = "u" + table;
                        // The results of the reference updates are not checked. Only the delete
                        // that follows decides the return value.
                        result = await dest.DbQuery(query.ToString(Formatting.None));
                    }

                    //Delete the record.
                    query = new JObject
                    {
                        ["qid"] = "d" + referencedTable,
                        ["where"] = "Id=" + oldId
                    };
                    result = await dest.DbQuery(query.ToString(Formatting.None));
                }
            }

            return result?.ContainsKey("Success") == true;
        }

        /// <summary>
        /// True when the other side holds the same key with a strictly newer LastModified. Equal
        /// timestamps keep the change on both sides. The casts throw if LastModified is missing.
        /// </summary>
        public Func<KeyValuePair<string, JObject>, bool> PruningPredicate(IDictionary<string, JObject> other)
        {
            return (KeyValuePair<string, JObject> kvp) => 
                other.ContainsKey(kvp.Key) 
                && (int)other[kvp.Key]["LastModified"] > (int)kvp.Value["LastModified"];
        }

        /// <summary>
        /// Removes any entry being written to one dictionary when another has a newer version of the same record.
        /// </summary>
        /// <param name="mergeToOther">The entries to write to the other database.</param>
        /// <param name="mergeToPC">The entries to write to the PC database.</param>
        public void PruneChanges(Dictionary<string, JObject> mergeToOther, IDictionary<string, JObject> mergeToPC)
        {
            // Pruning needs entries on both sides. If either is empty nothing can conflict.
            if(mergeToOther.Count > 0 && mergeToPC.Count > 0)
            {
                _log.Write(LogLevel.Info, "Pruning changes to make to database.");

                // Both key lists are built before anything is removed, so removals from one
                // dictionary cannot change what is pruned from the other.
                List<string> otherIds = new List<string>(
                    from pair in mergeToPC
                    where PruningPredicate(mergeToOther)(pair)
                    select pair.Key.ToString());

                List<string> pcIds = new List<string>(
                    from pair in mergeToOther
                    where PruningPredicate(mergeToPC)(pair)
                    select pair.Key.ToString());

                int removedFromOther = 0;
                int removedFromPC = 0;

                foreach (string id in pcIds)
                {
                    removedFromOther++;
                    mergeToOther.Remove(id);
                }

                foreach (string id in otherIds)
                {
                    removedFromPC++;
                    mergeToPC.Remove(id);
                }

                _log.Write(LogLevel.DebugMedium, () => $"Done Pruning changes, {removedFromPC} removed from PC list, {removedFromOther} removed other list.");
            }
            else
            {
                _log.Write(LogLevel.DebugLow, () => mergeToOther.Count == 0 && mergeToPC.Count == 0 ? "Nothing to prune." : mergeToOther.Count == 0 ? "No records being moved to other system." : "No records being moved to PC database.");
            }
        }
        #endregion
    }
}
