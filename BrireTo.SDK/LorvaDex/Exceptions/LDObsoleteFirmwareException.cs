/*
 * Declares an exception type with no state or behaviour of its own; each constructor passes its
 * arguments unchanged to the matching System.Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace BrireTo.SDK.LorvaDex.Exceptions
{
    [Serializable]
    public class LDObsoleteFirmwareException : Exception
    {
        public LDObsoleteFirmwareException()
        {
        }

        public LDObsoleteFirmwareException(string message) : base(message)
        {
        }

        public LDObsoleteFirmwareException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Protected deserialization constructor that the base uses to restore message and inner
        /// exception.
        /// </summary>
        protected LDObsoleteFirmwareException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
