/*
 * Declares a serializable exception type with no fields; every constructor simply forwards to the
 * corresponding System.Exception base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace BrireTo.SDK.LorvaDex.Exceptions
{
    [Serializable]
    public class LDRecordSizeException : Exception
    {
        public LDRecordSizeException()
        {
        }


        public LDRecordSizeException(string message) : base(message)
        {
        }

        public LDRecordSizeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Pairs with the Serializable attribute so a deserialized instance regains its base
        /// Exception state.
        /// </summary>
        protected LDRecordSizeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
