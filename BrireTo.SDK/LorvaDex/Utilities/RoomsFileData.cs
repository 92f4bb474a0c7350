/*
 * Wraps an optional ILDRecord and answers room-data queries, with fallbacks when no record is
 * present.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class RoomsFileData
    {
        private readonly ILDRecord _file;

        public RoomsFileData(ILDRecord file)
        {
            this._file = file;
        }

        public JObject GetRoomsData()
        {
            // A null record, or a null result from it, yields a JObject whose Result property is
            // Failed.
            return this._file?.GetRoomsDataAsJson() ?? new JObject()
            {
                ["Result"] = "Failed"
            };
        }

        public bool IsRoomsDataAvailable()
        {
            return this._file?.IsRoomAcousticsAvailable() ?? false;
        }
    }
}
