/*
 * Sends JSON query bodies to the SDK endpoint through the shared connection. The three public
 * query methods differ only in the func name they pass to SendQuery.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class DbTools
    {
        ILDConnection _conn;

        public DbTools(ILDConnection connection)
        {
            _conn = connection;
        }

        public Task<JsonResponse> UserDbQuery(JObject body)
        {
            return SendQuery("userdbquery", body);
        }

        public Task<JsonResponse> UserDbQueryBulk(JObject body)
        {
            return SendQuery("userdbquerybulk", body);
        }

        public Task<JsonResponse> AudCalDbQuery(JObject body)
        {
            return SendQuery("dbquery", body);
        }

        public async Task<JsonResponse> SendQuery(string func, JObject body)
        {
            var query = "/sdk?func=" + func;
            // The body is serialized without indentation and sent as UTF-8 bytes. The func value
            // is appended to the query string unescaped.
            var buffer = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            return await _conn.GetJsonAsync(query, buffer);
        }
    }
}
