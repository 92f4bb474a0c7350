using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The agency approved firmware and the unique ids of approved files.
    /// </summary>
    public interface IAgencyApproval
    {
        Agency GetAgency(string version);

        Agency GetAgency(string version, MeterType meterType);

        Agency GetAgency(string version, MeterType meterType, bool enabled);

        string GetUniqueFileId(MeterType meterType, string serial, ulong timestamp, uint sequenceId);

        List<string> GetApprovedFirmwareList(MeterType meterType, Agency agency);
    }
}
