using System;

namespace BrireTo.SDK.LorvaDex.Exceptions
{
    /// <summary>
    /// A data file that could not be parsed.
    /// </summary>
    [Serializable]
    public class ParseException : Exception
    {
        public ParseException()
        {
        }

        public ParseException(string message) : base(message)
        {
        }

        public ParseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
