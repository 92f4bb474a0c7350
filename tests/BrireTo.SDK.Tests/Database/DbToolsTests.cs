/*
 * Drives DbTools through a DbServerStub that holds an AudCal and a user database file in a
 * temporary folder, with the user database given a Notes table. The test creates, bulk-writes and
 * reads Notes rows in the user database, then queries the AudCal one. Each step relies on the rows
 * the earlier ones left, so the order matters.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.Stubs.Db;
using BrireTo.SDK.Tests.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.SDK.Tests.Database
{
    public class DbToolsTests
    {
        [Fact]
        public async Task QueriesReachTheUserAndAudCalDatabases()
        {
            using (var tmp = new TempFolder())
            {
                Directory.CreateDirectory(tmp.Root);
                using (var helper = new DbServerStub(Path.Combine(tmp.Root, "audcal.db"), Path.Combine(tmp.Root, "user.db"),
                                                     "CREATE TABLE Notes (Id INTEGER PRIMARY KEY, Text TEXT);"))
                {
                    var db = new DbTools(helper);

                    // The table starts empty, so this first insert gets id 1.
                    var created = await db.UserDbQuery(new JObject { ["qid"] = "cNotes", ["args"] = new JObject { ["Text"] = "a" } });
                    Assert.True(created.Success);
                    Assert.Equal(1, (int)created.Json["newId"]);

                    // The bulk items run in order, and their replies come back in DbResults in the
                    // same order: the insert gets id 2, and the update changes the single row
                    // still holding "a".
                    var bulk = await db.UserDbQueryBulk(JObject.Parse(
                        @"{""items"":[{""qid"":""cNotes"",""args"":{""Text"":""b""}},
                                      {""qid"":""uNotes"",""where"":""Text='a'"",""args"":{""Text"":""c""}}]}"));
                    Assert.Equal(2, (int)bulk.Json["DbResults"][0]["newId"]);
                    Assert.Equal(1, (int)bulk.Json["DbResults"][1]["affected"]);

                    var read = await db.UserDbQuery(new JObject { ["qid"] = "rNotes" });
                    // Rows come back by id: row 1, now "c" after the update, then row 2, "b".
                    Assert.Equal(new[] { "c", "b" }, read.Json["Results"]["Notes"].Select(n => (string)n["Text"]));

                    var schema = await db.AudCalDbQuery(new JObject { ["qid"] = "rSchemaInfo" });
                    Assert.Equal(1, (int)schema.Json["Results"]["SchemaInfo"][0]["SchemaVersion"]);
                    // Notes exists only in the user database, so asking AudCal for it yields a
                    // DBError.
                    var missing = await db.AudCalDbQuery(new JObject { ["qid"] = "rNotes" });
                    Assert.NotNull(missing.Json["DBError"]);
                }
            }
        }
    }
}
