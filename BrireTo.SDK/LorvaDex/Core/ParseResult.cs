using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Outcome of parsing a section or file. Values grow with severity: SpartanRecordParser.Translate keeps the
    /// largest one. The other names are aliases of the results the translator maps (Success, ParseError, NoResult).
    /// </summary>
    public enum ParseResult
    {
        NoResult = 0,
        Success = 1,
        ParseError = 2,
        BadFileHeader = 3,
        CriticalError = 4,
        FullSuccess = Success,
        PartialSuccess = ParseError,
        NotSpartanRecord = NoResult,
        SpartanRecord = Success,
        SpartanRecordWithIssues = ParseError
    }
}
