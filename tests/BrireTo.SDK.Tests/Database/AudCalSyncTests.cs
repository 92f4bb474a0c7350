using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;
using BrireTo.SDK.Stubs.Db;
using BrireTo.SDK.Tests.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Database
{
    public class AudCalSyncTests
    {
        /// <summary>
        /// These are the tables compared after a sync. A table left out of this list is never
        /// checked for equality between the two sides.
        /// </summary>
        private static readonly string[] Tables = { "Images", "Manufacturers", "Models", "Customers", "Locations", "Meters", "Preamps",
            "Microphones", "Couplers", "Mastoids", "ReceiverSets", "Calibrators", "MastoidCouplerResponseXref", "Transducers",
            "Audiometers", "TestSuiteResults", "Booths", "EquipmentUsedInTests", "RETSPLSaves" };

        /// <summary>
        /// A meter (or the PC) as the SDK's caller hands it in.
        /// </summary>
        private class Meter : IMeterModel
        {
            public string SerialNumber { get; set; }
            public string HldVersion { get; set; }
            public string ModelKey { get; set; }
            public MeterType MeterType { get; set; }
            /// <summary>
            /// The comm object sends its queries through this connection; in these tests it is a
            /// DbServerStub.
            /// </summary>
            public ILDConnection Connection { get; set; }
        }

        /// <summary>
        /// Two AudCal databases, the PC's and a meter's, each behind its own helper stand-in.
        /// </summary>
        private sealed class Setup : IDisposable
        {
            private readonly DbServerStub _pcHelper;
            private readonly DbServerStub _otherHelper;

            public TempFolder Tmp { get; } = new TempFolder();
            public OptionsFileManager Options { get; }
            public AudCalDatabaseIo Io { get; }
            public AudCalDataBaseSync Sync { get; }
            public AudCalDatabaseComm Pc { get; }
            public AudCalDatabaseComm Other { get; }
            /// <summary>
            /// Now is the number of seconds from GalneRo.Epoch to the environment's UtcNow. Tests
            /// stamp rows and check sync times against it.
            /// </summary>
            public int Now { get; }

            /// <summary>
            /// otherHldVersion lets a test present the meter as an older helper. pageSize is passed
            /// to both stubs: 2 by default, and 100 where many rows are involved.
            /// </summary>
            public Setup(string otherHldVersion = "4.6", int pageSize = 2)
            {
                // Created first, because both database files are placed in this folder.
                Directory.CreateDirectory(Tmp.Root);
                Options = Tmp.NewOptions();
                var logs = new LogProvider(Tmp.Paths, Options);
                Io = new AudCalDatabaseIo(logs, Tmp.Env);
                Sync = new AudCalDataBaseSync(Io, logs, Options, Tmp.Env);
                _pcHelper = new DbServerStub(Path.Combine(Tmp.Root, "pc.db"), pageSize: pageSize);
                _otherHelper = new DbServerStub(Path.Combine(Tmp.Root, "other.db"), pageSize: pageSize);
                // The PC side gets no serial number. The first theory expects its SerialNumber to
                // read as the PCID option value.
                Pc = new AudCalDatabaseComm(new Meter { MeterType = MeterType.DirectIo, HldVersion = "4.6", Connection = _pcHelper }, Options);
                Other = new AudCalDatabaseComm(new Meter { SerialNumber = "A0042", ModelKey = "831C", MeterType = MeterType.M831C,
                                                           HldVersion = otherHldVersion, Connection = _otherHelper }, Options);
                Now = (int)(Tmp.Env.UtcNow - GalneRo.Epoch).TotalSeconds;
            }

            /// <summary>
            /// Each access wraps the stub in a new DbTools. This allows raw queries that bypass
            /// AudCalDatabaseIo, such as forcing a schema version.
            /// </summary>
            public DbTools PcTools => new DbTools(_pcHelper);

            public DbTools OtherTools => new DbTools(_otherHelper);

            public async Task Put(IAudCalDatabaseComm db, string qid, params JObject[] rows)
            {
                // SendUpdates must report one affected row per row sent. A row that is not stored
                // therefore fails the seeding step itself, not the later sync asserts.
                Assert.Equal(rows.Length, (await Io.SendUpdates(db, qid, rows)).Data);
            }

            public async Task<JArray> Rows(IAudCalDatabaseComm db, string table)
            {
                var rows = await Io.GetEntries(db, table);
                Assert.True(rows.IsSuccess, rows.ErrorMessage);
                // Null Data becomes an empty array, so comparisons and counts still work on an
                // empty table.
                return rows.Data ?? new JArray();
            }

            public void Dispose()
            {
                _pcHelper.Dispose();
                _otherHelper.Dispose();
                Tmp.Dispose();
            }
        }

        /// <summary>
        /// Sets both time stamps. The sync tests place them relative to the last sync time to mark
        /// a row as shared history, newly added, or changed since.
        /// </summary>
        private static JObject Row(string json, int created, int modified)
        {
            var row = JObject.Parse(json);
            row["CreatedOn"] = created;
            row["LastModified"] = modified;
            return row;
        }

        /// <summary>
        /// Runs once with the meter at helper version 4.6 and once at 4.5, and expects the same
        /// merged result both times.
        /// </summary>
        [Theory]
        [InlineData("4.6")]
        [InlineData("4.5")]
        public async Task SyncMakesBothDatabasesHoldTheSameRows(string otherHldVersion)
        {
            using (var s = new Setup(otherHldVersion))
            {
                // last is the previous sync time and before is older still. Rows stamped before
                // are history both sides already share; stamps after last are changes made since.
                int last = s.Now - 1000, before = last - 500;
                // Both sides as the last sync left them.
                foreach (var (db, peer) in new[] { (s.Pc, s.Other), (s.Other, s.Pc) })
                {
                    // Each side records the other's serial number with sync time last, so only
                    // stamps after last count as changes.
                    await s.Io.UpdateSyncHistory(db, peer.SerialNumber, 0, last);
                    await s.Put(db, "cManufacturers", Row(@"{""Id"":1,""Name"":""Maker""}", before, before));
                    await s.Put(db, "cModels", Row(@"{""Id"":1,""Name"":""AD629"",""EquipmentType"":6}", before, before));
                    await s.Put(db, "cCustomers", Row(@"{""Id"":1,""Name"":""Acme""}", before, before));
                    await s.Put(db, "cLocations", Row(@"{""Id"":10,""CustomerId"":1,""Name"":""North"",""City"":""Oslo""}", before, before));
                    await s.Put(db, "cAudiometers",
                        Row(@"{""Id"":100,""ModelId"":1,""LocationId"":10,""SerialNumber"":""S100"",""RecordStatus"":0}", before, before),
                        Row(@"{""Id"":102,""ModelId"":1,""LocationId"":10,""SerialNumber"":""S102"",""RecordStatus"":0}", before, before));
                }

                // Since then: each side added, changed and deleted (RecordStatus 1) rows, and both
                // added a model of the same name; the meter's newer one is used by its audiometer 202.
                await s.Put(s.Pc, "cModels", Row(@"{""Id"":5,""Name"":""AD28"",""EquipmentType"":6}", last + 5, last + 5));
                // Both sides now hold a model named AD28, under Ids 5 and 6. The asserts below
                // expect only Id 5 to remain.
                await s.Put(s.Other, "cModels", Row(@"{""Id"":6,""Name"":""AD28"",""EquipmentType"":6}", last + 8, last + 8));
                await s.Put(s.Pc, "cAudiometers", Row(@"{""Id"":101,""ModelId"":5,""LocationId"":10,""SerialNumber"":""S101"",""RecordStatus"":0}", last + 10, last + 10));
                await s.Put(s.Other, "cLocations", Row(@"{""Id"":20,""CustomerId"":1,""Name"":""South""}", last + 20, last + 20));
                await s.Put(s.Other, "cAudiometers",
                    Row(@"{""Id"":201,""ModelId"":1,""LocationId"":20,""SerialNumber"":""S201"",""RecordStatus"":0}", last + 20, last + 20),
                    Row(@"{""Id"":202,""ModelId"":6,""LocationId"":20,""SerialNumber"":""S202"",""RecordStatus"":0}", last + 20, last + 20));
                // An update keeps the original CreatedOn and moves LastModified past last, which
                // is what marks the row as changed.
                await s.Put(s.Pc, "uCustomers", Row(@"{""Id"":1,""Name"":""Acme Corp""}", before, last + 30));
                await s.Put(s.Other, "uLocations", Row(@"{""Id"":10,""CustomerId"":1,""Name"":""North"",""City"":""Bergen""}", before, last + 40));
                await s.Put(s.Pc, "uAudiometers", Row(@"{""Id"":100,""ModelId"":1,""LocationId"":10,""SerialNumber"":""PC"",""RecordStatus"":0}", before, last + 50));
                // Both sides changed audiometer 100. The meter did so later, at last+60 against
                // the PC's last+50, so its SerialNumber "Meter" is expected to win.
                await s.Put(s.Other, "uAudiometers", Row(@"{""Id"":100,""ModelId"":1,""LocationId"":10,""SerialNumber"":""Meter"",""RecordStatus"":0}", before, last + 60));
                // Deletion is an update to RecordStatus 1, so the row is carried to the meter
                // rather than removed.
                await s.Put(s.Pc, "uAudiometers", Row(@"{""Id"":102,""ModelId"":1,""LocationId"":10,""SerialNumber"":""S102"",""RecordStatus"":1}", before, last + 70));

                var result = await s.Sync.Sync(s.Pc, s.Other);

                Assert.Equal(AudCalErrorCode.Success, result.ErrorCode);
                Assert.Null(result.ErrorMessage);
                // Two updates each way fits customer 1 and audiometer 102 going to the meter, and
                // location 10 and audiometer 100 coming to the PC.
                Assert.Equal((2, 2, 4, 2), (result.Data.AddedOnOther, result.Data.UpdatedOnOther, result.Data.AddedOnPC, result.Data.UpdatedOnPC));
                foreach (string table in Tables)
                {
                    // Tables are compared as serialized JSON, so rows must match in order and
                    // field layout as well as in content.
                    Assert.Equal((await s.Rows(s.Pc, table)).ToString(), (await s.Rows(s.Other, table)).ToString());
                }
                var audiometers = s.Io.ConvertToDictionary(await s.Rows(s.Pc, "Audiometers"), "Audiometers");
                Assert.Equal(new[] { "100", "101", "102", "201", "202" }, audiometers.Keys.OrderBy(k => k));
                Assert.Equal("Meter", (string)audiometers["100"]["SerialNumber"]);
                Assert.Equal(1, (int)audiometers["102"]["RecordStatus"]);
                // 202 was stored with ModelId 6, the meter's duplicate. After the sync it must
                // point at 5, the PC's model of the same name.
                Assert.Equal(5, (int)audiometers["202"]["ModelId"]);
                Assert.Equal(new[] { 1, 5 }, (await s.Rows(s.Pc, "Models")).Select(m => (int)m["Id"]).OrderBy(i => i));
                // Index 0 is enough here because each side holds a single customer.
                Assert.Equal("Acme Corp", (string)(await s.Rows(s.Other, "Customers"))[0]["Name"]);
                Assert.Equal("Bergen", (string)(await s.Rows(s.Pc, "Locations"))[0]["City"]);

                // The PC has no serial number of its own: the meter knows it by this PC's ID.
                Assert.Equal(s.Options.Get<string>(null, "PCID", null), s.Pc.SerialNumber);
                // Both last-sync times must have moved to at least Now, past the seeded value
                // last.
                var (toPc, toOther) = await s.Io.GetLastSyncTimes(s.Pc, s.Other);
                Assert.True(toPc >= s.Now && toOther >= s.Now);
                // The meter keeps one SyncHistory row for its peer: the sync replaced the seeded
                // row instead of adding a second.
                Assert.Single(await s.Rows(s.Other, "SyncHistory"));
            }
        }

        [Fact]
        public async Task BulkSyncSendsLargeTablesInBatches()
        {
            using (var s = new Setup(pageSize: 100))
            {
                // 450 rows is more than four times the page size of 100. A sync that read or sent
                // only one page would leave rows behind.
                await s.Put(s.Pc, "cImages", Enumerable.Range(1, 450).Select(i => Row($@"{{""Id"":{i}}}", s.Now - 10, s.Now - 10)).ToArray());

                var result = await s.Sync.Sync(s.Pc, s.Other);

                Assert.Equal(450, result.Data.AddedOnOther);
                Assert.Equal(450, (await s.Rows(s.Other, "Images")).Count);
            }
        }

        [Fact]
        public async Task UpdateSyncHistoryStampsEachSideWithItsPeer()
        {
            using (var s = new Setup())
            {
                // Stamped twice, so the Single asserts below show that a repeat replaces each
                // side's row rather than adding another.
                Assert.True((await s.Sync.UpdateSyncHistory(s.Pc, s.Other)).IsSuccess);
                Assert.True((await s.Sync.UpdateSyncHistory(s.Pc, s.Other)).IsSuccess);

                var pcRow = Assert.Single(await s.Rows(s.Pc, "SyncHistory"));
                var otherRow = Assert.Single(await s.Rows(s.Other, "SyncHistory"));
                // The PC's row names the meter by its serial A0042. The meter's row names the PC
                // by the PC's own serial number.
                Assert.Equal(("A0042", s.Pc.SerialNumber), ((string)pcRow["ForeignId"], (string)otherRow["ForeignId"]));
                Assert.True((int)pcRow["SyncTime"] >= s.Now && (int)otherRow["SyncTime"] >= s.Now);
            }
        }

        [Fact]
        public async Task DifferingSchemaVersionsAreRefused()
        {
            using (var s = new Setup())
            {
                await s.Put(s.Pc, "cCustomers", Row(@"{""Id"":1,""Name"":""Acme""}", s.Now, s.Now));
                // A raw query through DbTools changes the meter's SchemaVersion from 1 to 2 behind
                // the Io layer, so the two sides no longer agree.
                await s.OtherTools.AudCalDbQuery(JObject.Parse(@"{""qid"":""uSchemaInfo"",""where"":""SchemaVersion=1"",""args"":{""SchemaVersion"":2}}"));

                var result = await s.Sync.Sync(s.Pc, s.Other);

                // The refusal comes before anything is written: the new customer stays on the PC
                // only, and neither side gets a SyncHistory row.
                Assert.Equal(AudCalErrorCode.VersionMismatch, result.ErrorCode);
                Assert.Empty(await s.Rows(s.Other, "Customers"));
                Assert.Empty(await s.Rows(s.Other, "SyncHistory"));
                Assert.Empty(await s.Rows(s.Pc, "SyncHistory"));
            }
        }

        [Fact]
        public async Task CalDueReportListsTheAudiometersDueWithinTheWindow()
        {
            using (var s = new Setup(pageSize: 100))
            {
                // CalDueDate values are Now plus whole days, so day holds the seconds in one day.
                int day = 24 * 3600;
                await s.Put(s.Pc, "cModels",
                    Row(@"{""Id"":1,""Name"":""AD629"",""EquipmentType"":6}", 0, 0),
                    Row(@"{""Id"":2,""Name"":""AD229"",""EquipmentType"":6}", 0, 0));
                await s.Put(s.Pc, "cCustomers", Row(@"{""Id"":1,""Name"":""Acme""}", 0, 0), Row(@"{""Id"":2,""Name"":""Idle""}", 0, 0));
                await s.Put(s.Pc, "cLocations",
                    Row(@"{""Id"":10,""CustomerId"":1,""Name"":""North"",""Address1"":""1 Main St"",""City"":""Oslo"",""State"":""OS"",""PostalCode"":""0150"",
                           ""ContactName"":""Kari"",""ContactEmail"":""kari@example.com""}", 0, 0),
                    Row(@"{""Id"":20,""CustomerId"":2,""Name"":""Far""}", 0, 0));
                JObject Aud(int id, int model, int location, int status, int dueInDays) =>
                    Row($@"{{""Id"":{id},""ModelId"":{model},""LocationId"":{location},""SerialNumber"":""S{id}"",""RecordStatus"":{status},
                             ""CalDueDate"":{s.Now + dueInDays * day}}}", 0, 0);
                await s.Put(s.Pc, "cAudiometers",
                    Aud(1, 1, 10, 0, 5), Aud(2, 2, 10, 2, -3),        // due: listed (bit 2 does not exclude)
                    Aud(3, 1, 10, 0, 12), Aud(4, 1, 20, 0, 40),        // outside the 10-day window
                    Aud(5, 1, 10, 1, 1), Aud(6, 1, 20, 4, 1));         // status bits 1 and 4 exclude

                // With NotifyOfCalDue not yet set, the report lists no customers even though
                // audiometers are due.
                Assert.Empty((await s.Sync.GenerateCalDueReport(s.Pc, false)).Customers);
                s.Options.Set("Options", "NotifyOfCalDue", true);
                // With a 10-day window, due in 5 days and overdue by 3 fall inside, while 12 and
                // 40 days fall outside.
                s.Options.Set("Options", "NotificationWindow", 10);

                var report = await s.Sync.GenerateCalDueReport(s.Pc, false);

                // Only Acme appears. Location 20, under the other customer, holds only audiometer
                // 4, which is outside the window, and audiometer 6, which its status excludes.
                var customer = Assert.Single(report.Customers);
                Assert.Equal("Acme", customer.CustomerName);
                var location = Assert.Single(customer.Locations);
                // The address joins Address1 and City with a space, then adds a comma before the
                // state and postal code.
                Assert.Equal("1 Main St Oslo, OS 0150", location.Address);
                Assert.Equal(new[] { "AD629 S1", "AD229 S2" }, location.Audiometers.Select(a => $"{a.Model} {a.SerialNumber}"));
                // The body is a mailto link to the location's contact. Each audiometer appears
                // with its model, its serial prefixed by SN-, and its due date.
                Assert.StartsWith("mailto:kari@example.com?subject=", location.EmailBody);
                Assert.Contains("AD229 SN-S2 Due By", location.EmailBody);
                // The report ends 10 days after the current local date, matching
                // NotificationWindow.
                Assert.Equal(s.Tmp.Env.Now.Date.AddDays(10), report.End.Date);
            }
        }
    }
}
