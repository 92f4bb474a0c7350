// Stands in for the SDK's local helper program: its database endpoints behind /sdk, reached
// through ILDConnection. func=dbquery and dbquerybulk work on the AudCal database (schema in
// AudCalSchema.sql beside this file), func=userdbquery and userdbquerybulk on the user database.
// A query is one JSON object {qid, where, limit, args}: qid is the operation letter (r read,
// c create, u update, d delete) followed by the table; a bulk body is {"items":[query, ...]}.
// The where and limit texts are SQL written by the SDK and are used as given; every value of
// args goes into the SQL as a parameter. Replies carry the fields the SDK reads: ResultCode and
// Results (a page of rows; ResultCode 1 asks for the next page), Success with newId or affected,
// DBError, and DbResults for a bulk body.
using System;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.Stubs.Db
{
    public class DbServerStub : ILDConnection, IDisposable
    {
        private readonly SqlDatabase _audCal;
        private readonly SqlDatabase _user;

        /// <summary>
        /// Opens (and on first use creates) the AudCal database file at audCalDbPath with the
        /// shipped schema, and the user database at userDbPath, created with userSchema (SQL)
        /// when given. A read returns at most pageSize rows per reply.
        /// </summary>
        public DbServerStub(string audCalDbPath, string userDbPath = null, string userSchema = null, int pageSize = 100)
        {
            _audCal = new SqlDatabase(audCalDbPath, SqlDatabase.ReadSchema("AudCalSchema.sql"), pageSize);
            if (userDbPath != null)
            {
                _user = new SqlDatabase(userDbPath, userSchema, pageSize);
            }
        }

        public async Task<JsonResponse> GetJsonAsync(string query, byte[] body = null)
        {
            // The helper answers over the network: never on the caller's own stack.
            await Task.Yield();

            int q = query.IndexOf('?');
            string path = q < 0 ? query : query.Substring(0, q);
            string func = HttpUtility.ParseQueryString(q < 0 ? string.Empty : query.Substring(q + 1))["func"];

            SqlDatabase db = null;
            if (path == "/sdk")
            {
                db = func == "dbquery" || func == "dbquerybulk" ? _audCal
                   : func == "userdbquery" || func == "userdbquerybulk" ? _user
                   : null;
            }
            if (db == null)
            {
                return Reply(false, new JObject { ["Error"] = $"unknown request '{query}'" });
            }

            JObject request;
            try
            {
                request = JObject.Parse(Encoding.UTF8.GetString(body ?? new byte[0]));
            }
            catch (JsonReaderException ex)
            {
                return Reply(false, new JObject { ["Error"] = ex.Message });
            }

            return Reply(true, func.EndsWith("bulk") ? db.RunBulk(request) : db.Run(request));
        }

        private static JsonResponse Reply(bool success, JObject json)
        {
            var raw = new RawResponse(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)))
            {
                Success = success,
                Error = success ? LDError.Success : LDError.IoErrorIoError,
            };
            return raw.JsonResponseFromRawResponse(JsonSanitization.All);
        }

        public void Dispose()
        {
            _audCal.Dispose();
            _user?.Dispose();
        }
    }
}
