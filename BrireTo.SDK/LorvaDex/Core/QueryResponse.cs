/*
 * Base for query results: holds a success flag, error code and message, and starts as unsuccessful
 * with the no-error code and an empty message. It also shares compiled regexes for cleaning
 * response text and uses the standard dispose pattern.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class QueryResponse : IQueryResponse, IDisposable
    {
        /// <summary>
        /// The lookbehind needs a quote, a colon and an optional minus, and the zeros must precede
        /// a nonzero digit, so "a":-007 becomes "a":-7 while a lone 0 or 0.5 is kept.
        /// </summary>
        public static readonly Regex DeletableTokens = new Regex(@"(\\*\\r)|(\r)|((?<="":-?)0*(?=[1-9]))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled); //Matches anything that should be deleted, including the leading zeros in a number, leaving inf, nan intact
        /// <summary>
        /// Matches a colon, its surrounding whitespace and an optional plus after it, so " : +5"
        /// matches " : +".
        /// </summary>
        public static readonly Regex WhitespacePadding = new Regex(@"(\s*:\s*)\+?", RegexOptions.Compiled);
        /// <summary>
        /// By alternation this matches "---", "nan" after a word boundary, or "inf" or "-inf"
        /// before one.
        /// </summary>
        public static readonly Regex InvalidTokens = new Regex(@"(---)|(\b(nan)|(-?inf)\b)", RegexOptions.Compiled);

        private bool _isDisposed;

        public bool Success { get; set; }
        public LDError Error { get; set; }
        public string ErrorMsg { get; set; }

        protected QueryResponse()
        {
            this.Success = false;
            this.Error = LDError.HttpLdNoErrorCode;
            this.ErrorMsg = string.Empty;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    this.ErrorMsg = null;
                }
                _isDisposed = true;
            }
        }

        ~QueryResponse()
        {
            // Passes false so managed fields are left untouched during finalization.
            this.Dispose(disposing: false);
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

    }
}
