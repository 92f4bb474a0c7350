/*
 * Synchronizes two databases reached through IAudCalDatabaseComm, named pc and other, and builds a
 * calibration-due report from one of them. Sync checks that both schema versions match and reads
 * the last sync times. It then goes through a fixed list of tables in order, copying rows that are
 * new or changed since the last sync in each direction through IAudCalDatabaseIo. Last, it writes
 * new SyncHistory entries on both sides. GenerateCalDueReport queries audiometers, locations and
 * customers in turn and nests them into CalDueReport, Customer, Location and Audiometer objects.
 * All times exchanged with the databases are whole seconds since GalneRo.Epoch, and the service
 * keeps no mutable state between calls.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    /// <summary>
    /// Holds only injected dependencies and the table list, so calls share no state except what is
    /// stored in the two databases.
    /// </summary>
    public class AudCalDataBaseSync
    {
        private readonly ILogFile _log;
        /// <summary>
        /// Tables are fetched and sent in this array order. A failed fetch stops the loop, so
        /// tables after the failing one are not synced on that run. SchemaInfo is not listed
        /// because Sync only reads it to compare versions.
        /// </summary>
        private readonly string[] _tablesToSync = new[] { "SyncHistory", "Images", 
                                                          "Manufacturers", "Models",
                                                          "Customers", "Locations",
                                                          "Meters", "Preamps",
                                                          "Microphones", "Couplers",
                                                          "Mastoids", "ReceiverSets",
                                                          "Calibrators",
                                                          "MastoidCouplerResponseXref",
                                                          "Transducers", "Audiometers",
                                                          "TestSuiteResults", "Booths",
                                                          "FrequencyResults", "DistortionResults",
                                                          "HearingLevelResults", "LinearityResults",
                                                          "PulseResults", "CrossTalkResults",
                                                          "FreqModulationResults", "NarrowBandResults",
                                                          "BroadBandResults", "SpeechResults",
                                                          "SpeechDistortionResults", "BoothTestResults",
                                                          "EquipmentUsedInTests", "RETSPLSaves" };
        private readonly IAudCalDatabaseIo _audCalDatabaseIo;
        private readonly IPersistenceManager _options;
        private readonly ILdEnvironment _ldEnvironment;

        public AudCalDataBaseSync(IAudCalDatabaseIo audCalDatabaseIo, ILogProvider logProvider,
            IPersistenceManager options, ILdEnvironment ldEnvironment)
        {
            // The log is obtained once from the provider under the AudCalDbSync type and is used
            // only to record exceptions caught in Sync.
            _log = logProvider.GetLog(LogType.AudCalDbSync);
            _audCalDatabaseIo = audCalDatabaseIo;
            _options = options;
            _ldEnvironment = ldEnvironment;
        }

        /// <summary>
        /// Writes a fresh sync timestamp into SyncHistory on both sides without copying any table
        /// data. Each side keeps its stored SyncTime for the partner serial number, or 0 if the
        /// lookup failed.
        /// </summary>
        public async Task<MethodResponse> UpdateSyncHistory(IAudCalDatabaseComm pc, IAudCalDatabaseComm other)
        {
            var result = new MethodResponse { ErrorCode = AudCalErrorCode.Error };
            var currentTime = _ldEnvironment.UtcNow;
            // The cast truncates fractional seconds. For example, 1234.9 seconds after the epoch
            // is stored as 1234.
            int timeStamp = (int)(currentTime - GalneRo.Epoch).TotalSeconds;
            // Looks up the row that pc keeps for the partner, using the partner's serial number as
            // ForeignId.
            var pcResults = await _audCalDatabaseIo.GetEntries(pc, "SyncHistory", $"ForeignId=\"{other.SerialNumber}\"");
            if (pcResults.ErrorCode == AudCalErrorCode.Success)
            {
                // Only the first returned row is read. Its SyncTime is passed through unchanged
                // while the new timestamp is written.
                var syncTime = (int)pcResults.Data[0]["SyncTime"];
                await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, syncTime, timeStamp);
            }
            else
            {
                // With no readable entry, the previous sync time is written as 0. Everything on
                // the partner then counts as newer than the last sync.
                await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, 0, timeStamp);
            }

            var otherResults = await _audCalDatabaseIo.GetEntries(other, "SyncHistory", $"ForeignId=\"{pc.SerialNumber}\"");
            if (otherResults.ErrorCode == AudCalErrorCode.Success)
            {
                var syncTime = (int)otherResults.Data[0]["SyncTime"];
                await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, syncTime, timeStamp);
            }
            else
            {
                await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, 0, timeStamp);
            }

            // The outcome depends only on the two lookups. The return values of the
            // UpdateSyncHistory calls are not inspected.
            if (pcResults.IsSuccess && otherResults.IsSuccess)
            {
                result.ErrorCode = AudCalErrorCode.Success;
            }

            return result;
        }

        /// <summary>
        /// Makes a two-way sync and returns counts of rows added and updated on each side, along
        /// with any error messages collected on the way.
        /// </summary>
        public async Task<MethodResponse<AudCalSyncMetrics>> Sync(IAudCalDatabaseComm pc, IAudCalDatabaseComm other)
        {
            // Only a schema mismatch sets ErrorCode in this method. Fetch and send failures are
            // reported through AppendErrorMessage.
            var result = new MethodResponse<AudCalSyncMetrics>(AudCalErrorCode.Success);
            try
            {
                var pcResults = await _audCalDatabaseIo.GetEntries(pc, "SchemaInfo");
                var otherResults = await _audCalDatabaseIo.GetEntries(other, "SchemaInfo");

                if (pcResults.ErrorCode == AudCalErrorCode.Success && otherResults.ErrorCode == AudCalErrorCode.Success)
                {
                    // Each side's version comes from the first SchemaInfo row. Unequal versions
                    // stop the sync before any data is read or written.
                    var pcSchema = (int)pcResults.Data[0]["SchemaVersion"];
                    var otherSchema = (int)otherResults.Data[0]["SchemaVersion"];

                    if (pcSchema != otherSchema)
                    {
                        result.ErrorCode = AudCalErrorCode.VersionMismatch;
                    }
                    else
                    {
                        // lastSyncToPC bounds what is pulled from other into pc, and
                        // lastSyncToOther bounds what is pushed from pc to other.
                        var (lastSyncToPC, lastSyncToOther) = await _audCalDatabaseIo.GetLastSyncTimes(pc, other);
                        var currentTime = _ldEnvironment.UtcNow;
                        int timeStamp = (int)(currentTime - GalneRo.Epoch).TotalSeconds;
                        // Skipped only when both last-sync times are already at or past the
                        // current second, so a second call within the same second does nothing.
                        // Times are whole seconds since GalneRo.Epoch.
                        if (lastSyncToPC < timeStamp || lastSyncToOther < timeStamp) // Otherwise we're already up to date
                        {
                            // Models are matched on Name plus EquipmentType and Manufacturers on
                            // Name alone. This happens before the table loop copies anything.
                            await _audCalDatabaseIo.ResolveConflicts(pc, other,
                                                "Models", new[] { "Name", "EquipmentType" });
                            await _audCalDatabaseIo.ResolveConflicts(pc, other,
                                                "Manufacturers", new[] { "Name" });

                            // Example with lastSyncToPC = 1000: rows created after 1000 are new to
                            // pc. Rows created at or before 1000 but modified after it are updates
                            // for pc.
                            var queryCopyToPC = $"CreatedOn>{lastSyncToPC}";
                            var queryCopyToOther = $"CreatedOn>{lastSyncToOther}";
                            // A row with CreatedOn 800 and LastModified 950 is an update when the
                            // bound is 900, and is skipped when the bound is 1000.
                            var queryUpdateToPC = $"CreatedOn<={lastSyncToPC} AND LastModified>{lastSyncToPC}";
                            var queryUpdateToOther = $"CreatedOn<={lastSyncToOther} AND LastModified>{lastSyncToOther}";

                            foreach (var tableName in _tablesToSync)
                            {
                                // The query names cross over: rows read from pc use the to-other
                                // bounds because they are sent to other, and the reverse holds for
                                // rows read from other.
                                var pcResultsToCopy = await _audCalDatabaseIo.GetEntries(pc, tableName, queryCopyToOther);
                                var otherResultsToCopy = await _audCalDatabaseIo.GetEntries(other, tableName, queryCopyToPC);

                                if (pcResultsToCopy.IsSuccess && otherResultsToCopy.IsSuccess)
                                {
                                    // Update sets are fetched only after both copy sets succeed.
                                    var pcResultsToUpdate = await _audCalDatabaseIo.GetEntries(pc, tableName, queryUpdateToOther);
                                    var otherResultsToUpdate = await _audCalDatabaseIo.GetEntries(other, tableName, queryUpdateToPC);

                                    if (pcResultsToUpdate.IsSuccess && otherResultsToUpdate.IsSuccess)
                                    {
                                        // Update rows are converted to dictionaries per table.
                                        // Both dictionaries are handed together to PruneChanges
                                        // before anything is sent in either direction.
                                        var mergeToOther = _audCalDatabaseIo.ConvertToDictionary(pcResultsToUpdate, tableName);
                                        var mergeToPC = _audCalDatabaseIo.ConvertToDictionary(otherResultsToUpdate, tableName);
                                        _audCalDatabaseIo.PruneChanges(mergeToOther, mergeToPC);

                                        // The bulk path is taken for DirectIo meters or when other
                                        // reports HldVersion 4.6 or later. Any other device goes
                                        // through four separate SendUpdates calls.
                                        if (other.MeterType == MeterType.DirectIo || other.HldVersion.VersionGreaterOrEqualTo("4.6"))
                                        {
                                            // One bulk call sends both new and updated rows. In
                                            // the returned pair, Item1 is added to the added count
                                            // and Item2 to the updated count. result.Data is
                                            // passed along too.
                                            var updatesToOther =
                                                await _audCalDatabaseIo.SendUpdatesInBulk(other, tableName, pcResultsToCopy.Data,
                                                                                     mergeToOther.Values, result.Data);
                                            if (updatesToOther.IsSuccess)
                                            {
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.AddedOnOther += updatesToOther.Data.Item1;
                                                    result.Data.UpdatedOnOther += updatesToOther.Data.Item2;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(updatesToOther.ErrorMessage);
                                            }

                                            // The same variable is reused for the reverse
                                            // direction, carrying rows from other into pc.
                                            updatesToOther =
                                                await _audCalDatabaseIo.SendUpdatesInBulk(pc, tableName, otherResultsToCopy.Data,
                                                                                     mergeToPC.Values, result.Data);
                                            if (updatesToOther.IsSuccess)
                                            {
                                                // SyncHistory rows are still sent, but they are left
                                                // out of the counts, as with the per-kind path
                                                // below.
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.AddedOnPC += updatesToOther.Data.Item1;
                                                    result.Data.UpdatedOnPC += updatesToOther.Data.Item2;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(updatesToOther.ErrorMessage);
                                            }
                                        }
                                        else
                                        {
                                            // A table name prefixed with "c" carries the newly
                                            // created rows, and a "u" prefix, used below, carries
                                            // the updated rows.
                                            var sendResult = await _audCalDatabaseIo.SendUpdates(other, "c" + tableName, pcResultsToCopy.Data);
                                            if (sendResult.IsSuccess)
                                            {
                                                // Exclude sync history since we auto update it with the sync info after.
                                                // This gives a more clear confirmation as to the number of changed
                                                // entries.
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.AddedOnOther += sendResult.Data;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(sendResult.ErrorMessage);
                                            }

                                            sendResult = await _audCalDatabaseIo.SendUpdates(pc, "c" + tableName, otherResultsToCopy.Data);
                                            if (sendResult.IsSuccess)
                                            {
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.AddedOnPC += sendResult.Data;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(sendResult.ErrorMessage);
                                            }

                                            // The values sent here are the ones remaining after
                                            // PruneChanges, not the raw update query results.
                                            sendResult = await _audCalDatabaseIo.SendUpdates(other, "u" + tableName, mergeToOther.Values);
                                            if (sendResult.IsSuccess)
                                            {
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.UpdatedOnOther += sendResult.Data;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(sendResult.ErrorMessage);
                                            }

                                            sendResult = await _audCalDatabaseIo.SendUpdates(pc, "u" + tableName, mergeToPC.Values);
                                            if (sendResult.IsSuccess)
                                            {
                                                if (tableName != "SyncHistory")
                                                {
                                                    result.Data.UpdatedOnPC += sendResult.Data;
                                                }
                                            }
                                            else
                                            {
                                                result.AppendErrorMessage(sendResult.ErrorMessage);
                                            }
                                        }
                                    }
                                    // Failed update fetches are appended, other side first, and
                                    // then end the table loop.
                                    if (!otherResultsToUpdate.IsSuccess)
                                    {
                                        result.AppendErrorMessage(otherResultsToUpdate.ErrorMessage);
                                    }
                                    if (!pcResultsToUpdate.IsSuccess)
                                    {
                                        result.AppendErrorMessage(pcResultsToUpdate.ErrorMessage);
                                    }
                                    if (!otherResultsToUpdate.IsSuccess || !pcResultsToUpdate.IsSuccess)
                                    {
                                        break;
                                    }
                                }
                                // Copy-fetch failures are appended after any update-fetch messages
                                // from the same table, and then stop the loop.
                                if (!otherResultsToCopy.IsSuccess)
                                {
                                    result.AppendErrorMessage(otherResultsToCopy.ErrorMessage);
                                }
                                if (!pcResultsToCopy.IsSuccess)
                                {
                                    result.AppendErrorMessage(pcResultsToCopy.ErrorMessage);
                                }
                                if (!pcResultsToCopy.IsSuccess || !otherResultsToCopy.IsSuccess)
                                {
                                    break;
                                }
                            }

                            // Update sync history after all table content updates.
                            currentTime = _ldEnvironment.UtcNow;
                            // A fresh timestamp is taken after all table work. It is stored
                            // whether the loop finished or stopped early.
                            timeStamp = (int)(currentTime - GalneRo.Epoch).TotalSeconds;
                            // The previous last-sync values are passed back in along with the new
                            // timestamp, one entry per side keyed by the partner's serial number.
                            await _audCalDatabaseIo.UpdateSyncHistory(pc, other.SerialNumber, lastSyncToPC, timeStamp);
                            await _audCalDatabaseIo.UpdateSyncHistory(other, pc.SerialNumber, lastSyncToOther, timeStamp);
                        }
                    }
                }
                // Schema-fetch errors are appended here, outside the version check, so they are
                // reported whether or not versions could be compared.
                if (!pcResults.IsSuccess)
                {
                    result.AppendErrorMessage(pcResults.ErrorMessage);
                }
                if (!otherResults.IsSuccess)
                {
                    result.AppendErrorMessage(otherResults.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, and the result is returned as it stood, with whatever
                // ErrorCode and messages it had by then.
                _log.Error(ex, LogLevel.Error);
            }

            return result;
        }

        /// <summary>
        /// Returns an empty report unless the NotifyOfCalDue option is on or force is set.
        /// Otherwise it nests due audiometers under locations and locations under customers.
        /// </summary>
        public async Task<CalDueReport> GenerateCalDueReport(IAudCalDatabaseComm target, bool force)
        {
            var report = new CalDueReport();
            if (_options.Get("Options", "NotifyOfCalDue", false) || force)
            {
                // The window defaults to 14 days when the option is not stored.
                var daysAhead = _options.Get("Options", "NotificationWindow", 14);
                var query = new JObject();
                // Example: now is 1,000,000 seconds after the epoch and the window is 14 days.
                // maxDate is then 1,000,000 + 1,209,600 = 2,209,600 seconds, and only audiometers
                // due before that are returned.
                var maxDate = _ldEnvironment.UtcNow - GalneRo.Epoch + TimeSpan.FromDays(daysAhead);
                // The query bound is computed from UTC, while the displayed End uses local Now.
                report.End = _ldEnvironment.Now.AddDays(daysAhead);
                // Rows with either of the bits in mask 5 set in RecordStatus are excluded, as are
                // rows whose ModelId is the excluded value.
                query["where"] = $"(RecordStatus&5)=0 AND CalDueDate<{(int)maxDate.TotalSeconds} AND ModelId!=999999";
                query["qid"] = @"rAudiometers";
                var results = await target.DbQuery(query.ToString(Formatting.None));

                // Models of equipment type 6 are fetched separately, and their names are used to
                // label the audiometers.
                var equipResults = await target.DbQuery(@"{""qid"":""rModels"", ""where"":""EquipmentType=6""}");

                // Both queries must return non-empty Results, or the report stays empty.
                if (results.ContainsKey("Results") && results["Results"].HasValues &&
                    equipResults.ContainsKey("Results") && equipResults["Results"].HasValues)
                {
                    var audiometers = new Dictionary<string, Dictionary<string, Audiometer>>();
                    var locations = new Dictionary<string, Dictionary<string, Location>>();
                    var modelMap = new Dictionary<string, JObject>();
                    // Models are keyed by Id for the lookup in Audiometer.FromJSON. Dictionary.Add
                    // throws if two models share an Id.
                    foreach (JObject audMod in equipResults["Results"]["Models"])
                    {
                        modelMap.Add((string)audMod["Id"], audMod);
                    }
                    foreach (JObject aud in results["Results"]?["Audiometers"])
                    {
                        if (!audiometers.ContainsKey((string)aud["LocationId"]))
                        {
                            audiometers.Add((string)aud["LocationId"], new Dictionary<string, Audiometer>());
                        }
                        // Audiometers are grouped by LocationId and then keyed by their own Id. A
                        // repeated audiometer Id within a location throws.
                        audiometers[(string)aud["LocationId"]].Add((string)aud["Id"], Audiometer.FromJSON(aud, modelMap));
                    }

                    // The location keys form a comma list. For example, keys "3" and "7" give "Id
                    // in (3,7)".
                    query["where"] = $"Id in ({string.Join(",", audiometers.Keys)})";
                    query["qid"] = @"rLocations";
                    results = await target.DbQuery(query.ToString());
                    if (results.ContainsKey("Results"))
                    {
                        foreach (JObject loc in results["Results"]?["Locations"])
                        {
                            if (!locations.ContainsKey((string)loc["CustomerId"]))
                            {
                                locations.Add((string)loc["CustomerId"], new Dictionary<string, Location>());
                            }
                            // Each returned location takes the audiometer group stored under its
                            // Id. It is grouped by CustomerId for the next query.
                            locations[(string)loc["CustomerId"]].Add((string)loc["Id"], Location.FromJSON(loc, audiometers[(string)loc["Id"]]));
                        }

                        // Customer Ids collected from the locations form the next filter in the
                        // same comma-list form.
                        query["where"] = $"Id in ({string.Join(",", locations.Keys)})";
                        query["qid"] = @"rCustomers";
                        results = await target.DbQuery(query.ToString());
                        if (results.ContainsKey("Results"))
                        {
                            foreach (JObject cust in results["Results"]?["Customers"])
                            {
                                // Each customer takes the location group stored under its Id and
                                // is appended to the report in the order returned.
                                report.Customers.Add(Customer.FromJSON(cust, locations[(string)cust["Id"]]));
                            }
                        }
                    }
                }
            }

            return report;
        }
    }

    /// <summary>
    /// Report model used for display: End is the last due date covered, and Customers holds the
    /// nested results.
    /// </summary>
    public class CalDueReport
    {
        public DateTime End { get; set; }
        /// <summary>
        /// The resource format string receives End as a short date in the current culture.
        /// </summary>
        public string EndString => string.Format(Resources.GIDS_AudCalDueReportTitle, End.ToShortDateString());
        public ObservableCollection<Customer> Customers { get; set; } = new ObservableCollection<Customer>();
    }

    public class Customer
    {
        /// <summary>
        /// Only the Name field is read from the JSON. The locations come from the grouping in
        /// GenerateCalDueReport.
        /// </summary>
        public static Customer FromJSON(JObject custJson, IDictionary<string, Location> locations = null)
        {
            return new Customer((string)custJson["Name"], locations);
        }

        /// <summary>
        /// The constructor reads locations.Values, so a dictionary must be supplied even though
        /// FromJSON defaults it to null.
        /// </summary>
        public Customer(string name, IDictionary<string, Location> locations)
        {
            CustomerName = name;
            Locations = new ObservableCollection<Location>(locations.Values);
        }

        public string CustomerName { get; set; }

        public ObservableCollection<Location> Locations { get; set; }
    }

    public class Location
    {
        /// <summary>
        /// Builds a one-line address and a contact from the location JSON, and attaches the
        /// audiometers already grouped for that location.
        /// </summary>
        public static Location FromJSON(JObject locJson, IDictionary<string, Audiometer> audiometers = null)
        {
            var name = (string)locJson["Name"];
            // Missing fields interpolate as empty text, giving a string such as " ,  " in the
            // worst case.
            var address = $"{locJson["Address1"]} {locJson["City"]}, {locJson["State"]} {locJson["PostalCode"]}";
            var contact = new ContactInfo((string)locJson["ContactName"],
                                          (string)locJson["ContactPhone"],
                                          (string)locJson["ContactEmail"]);
            return new Location(name, address, contact, audiometers);
        }

        public Location(string name, string address, ContactInfo contact, IDictionary<string, Audiometer> audiometers = null)
        {
            LocationName = name;
            // Example: when every address field is empty, the text trims to "," with length 1, so
            // Address becomes blank instead of showing a lone comma.
            Address = address.Trim().Length > 1 ? address : "";
            Contact = contact;
            // As with Customer, audiometers.Values is read here, so a dictionary must be passed
            // despite the null default.
            Audiometers = new ObservableCollection<Audiometer>(audiometers.Values);
        }

        /// <summary>
        /// Builds a mailto URI addressed to the contact's email, with a fixed subject and a body
        /// listing each audiometer.
        /// </summary>
        public string EmailBody                                                                                                                                              
        {
            get
            {
                // One line per audiometer, joined with a raw newline. Each shows model, serial
                // number and due date using the DateTime's default formatting.
                var devicesString = string.Join("\n", Audiometers.Select(a =>
                {
                    return $"{a.Model} SN-{a.SerialNumber} Due By {a.CalDueDate}";
                }));

                // The fixed text is already percent-encoded: %20 is a space, %2C a comma, %0A a
                // newline and %3A a colon. The contact name and device lines are inserted as
                // written.
                return $"mailto:{Contact.Email}" +
                    $"?subject=Calibrating%20Your%20Audiometers" +
                    $"&body=" +
                    $"{Contact.FullName}%2C%0A%0A" +
                    $"The%20follow%20are%20due%20for%20calibration%3A%0A" +
                    $"{devicesString}";
            }
        }

        public string LocationName { get; set; }
        public ContactInfo Contact { get; set; }
        public string Address { get; set; }
        public ObservableCollection<Audiometer> Audiometers { get; set; }
    }

    public class Audiometer
    {
        public static Audiometer FromJSON(JObject audJson, Dictionary<string, JObject> modelMap)
        {
            // The model name is looked up with the dictionary indexer, so the audiometer's ModelId
            // must be one of the models fetched into modelMap.
            var model = (string)modelMap[(string)audJson["ModelId"]]["Name"];
            var serialNumber = (string)audJson["SerialNumber"];
            // CalDueDate is stored as seconds since GalneRo.Epoch. The constructor converts it
            // to a DateTime.
            var caldue = (int)audJson["CalDueDate"];
            return new Audiometer(model, serialNumber, caldue);
        }

        public Audiometer(string model, string serialNumber, int calDueDate)
        {
            Model = model;
            SerialNumber = serialNumber;
            // Example: a stored value of 86,400 becomes a due date one day after GalneRo.Epoch.
            CalDueDate = GalneRo.Epoch.AddSeconds(calDueDate);
        }

        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public DateTime CalDueDate { get; set; }
    }

    /// <summary>
    /// Plain holder for a location's contact fields. Location.EmailBody reads FullName and Email
    /// from it.
    /// </summary>
    public class ContactInfo
    {
        public ContactInfo(string name, string phone, string email)
        {
            FullName = name;
            Phone = phone;
            Email = email;
        }

        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }
}
