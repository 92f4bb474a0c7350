/*
 * Outcomes of a service call; Undefined is 0, the default, so an unset result reads Undefined
 * rather than Success.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ServiceResponse
    {
        Undefined,
        Success,
        SuccessWithParseError,
        SuccessWithTruncation,
        TranslationFail,
        TranslationParseFail,
        TranslationCriticalFail,
        BadFileName,
        BadFileFormat,
        FileInUse,
        MultiRecord,
        OutOfMemoryError,
        ObsoleteFirmware
    }
}
