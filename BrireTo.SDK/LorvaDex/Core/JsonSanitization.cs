/*
 * Flags that select sanitization steps; each member is its own bit, so they combine with OR.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Flags]
    public enum JsonSanitization
    {
        WhitespacePadding = 1,
        DeletableTokens = 2,
        InvalidTokens = 4,
        CheckChar = 8,
        /// <summary>
        /// All sets all four bits, value 15.
        /// </summary>
        All = WhitespacePadding | DeletableTokens | InvalidTokens | CheckChar
    }
}
