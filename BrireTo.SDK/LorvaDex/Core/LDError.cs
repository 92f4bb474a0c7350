using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Result codes of LD connection queries. Codes >= 0 mean results were returned (AudCalDatabaseIo).
    /// </summary>
    public enum LDError
    {
        IoErrorIoError = -1,
        Success = 0,
        HttpLdNoErrorCode = 0,
        IoErrorMoreData = 1
    }
}
