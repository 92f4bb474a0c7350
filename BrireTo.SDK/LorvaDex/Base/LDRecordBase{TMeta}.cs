using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Base
{
    /// <summary>
    /// A record with its metadata of type TMeta, and the room acoustics that the SLM and Spartan
    /// records share.
    /// </summary>
    public abstract class LDRecordBase<TMeta> : LDRecordBase where TMeta : IMetaDataRecord
    {
        public TMeta MetaRec { get; set; }

        public IRoomAcoustics Rooms { get; set; }

        /// <summary>
        /// The RaEnable flags of the measurement.
        /// </summary>
        public uint RoomAcousticsEnable { get; set; }

        public PreampType NFPreampType { get; set; }

        /// <summary>
        /// The agency approval info as JSON, null when there is none.
        /// </summary>
        public JToken GetAgencyInfoAsJson(IAgencyApprovalInfo info)
        {
            return info == null ? null : JObject.FromObject(info);
        }

        public virtual bool IsRoomAcousticsOptionInstalled()
        {
            return false;
        }

        public override bool IsRoomAcousticsAvailable()
        {
            return false;
        }

        public virtual bool IsRoomAcousticsEnabled()
        {
            return false;
        }

        public virtual bool IsRaNcEnabled()
        {
            return false;
        }

        public virtual bool IsRaRcEnabled()
        {
            return false;
        }

        public virtual bool IsRaNrEnabled()
        {
            return false;
        }

        public override JObject GetRoomsDataAsJson()
        {
            return GetRoomsDataAsJson(null);
        }

        /// <summary>
        /// Adds the room acoustics results to rooms; the base record has none to add.
        /// </summary>
        public virtual JObject GetRoomsDataAsJson(JObject rooms)
        {
            return rooms;
        }
    }
}
