/*
 * Wraps a meter model so database queries can be sent to the meter over its connection as ASCII
 * text and answered as JSON objects. The constructor fills a missing serial number with a PC
 * identifier kept in the persistence options, and the other properties read through to the meter.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    public class AudCalDatabaseComm : IAudCalDatabaseComm
    {
        public IMeterModel Meter { get; }

        public AudCalDatabaseComm(IMeterModel meter, IPersistenceManager options)
        {
            Meter = meter;

            if (string.IsNullOrEmpty(Meter.SerialNumber))
            {
                Meter.SerialNumber = EnsurePCIDAvailable(options);
            }
        }

        public string SerialNumber => Meter.SerialNumber;

        public string HldVersion => Meter.HldVersion;

        /// <summary>
        /// DirectIo meters report the fixed key "PC" instead of the meter's own model key.
        /// </summary>
        public string ModelKey => MeterType == Legacy.MeterType.DirectIo ? "PC" : Meter.ModelKey;

        public Legacy.MeterType MeterType => Meter.MeterType;

        public async Task<JObject> DbQuery(string query)
        {
            JObject result = null;
            using (var json = await Meter.Connection.GetJsonAsync("/sdk?func=dbquery", Encoding.ASCII.GetBytes(query)))
            {
                if (json.Success)
                {
                    result = json.Json as JObject;
                }
            }

            // A failed request, or a response whose root is not a JSON object, yields an empty
            // JObject instead of null.
            return result ?? new JObject();
        }

        public async Task<JObject> BulkDbQuery(string query)
        {
            JObject result = null;
            // Same flow as DbQuery, but it posts to the bulk query function.
            using (var json = await Meter.Connection.GetJsonAsync("/sdk?func=dbquerybulk", Encoding.ASCII.GetBytes(query)))
            {
                if (json.Success)
                {
                    result = json.Json as JObject;
                }
            }

            return result ?? new JObject();
        }

        private string EnsurePCIDAvailable(IPersistenceManager options)
        {
            // The PCID setting is read with an empty default. On first use a new GUID is generated
            // and stored, so later instances reuse the same identifier.
            var pcid = options.Get(null, "PCID", "");
            if (string.IsNullOrEmpty(pcid))
            {
                pcid = Guid.NewGuid().ToString();
                options.Set(null, "PCID", pcid);
            }

            return pcid;
        }
    }
}
