using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Argument dictionary whose indexer returns null for a missing key instead of throwing.
    /// </summary>
    public class LDArgs : Dictionary<string, object>
    {
        public LDArgs()
            : base()
        {
        }

        public LDArgs(IDictionary<string, object> dictionary)
            : base(dictionary)
        {
        }

        /// <summary>
        /// Hides the base indexer; the hiding only applies through an LDArgs reference, so code
        /// holding it as a Dictionary still throws on missing keys.
        /// </summary>
        public new object this[string key]
        {
            get
            { 
                if (TryGetValue(key, out var result))
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                base[key] = value;
            }
        }

        /// <summary>
        /// To allow properties to serialize to any other argument name given.
        /// For example we would want a property named "Capital" to serialize
        /// into an argument named "UpperCase"
        /// </summary>
        /// <param name="key"></param>
        /// <param name="args"></param>
        protected virtual void SerializeProperty(string key, ref IDictionary<string, object> args)
        {
        }

        /// <summary>
        /// Returns the list of arguments held by this instance.
        /// </summary>
        /// <returns>Returns an argument dictionary that reports the current state of all arguments available.</returns>
        public IDictionary<string, object> GetArgs()
        {
            IDictionary<string, object> result = new Dictionary<string, object>();

            // Serialize all the properties
            var properties = Keys;

            foreach (var key in properties)
            {
                SerializeProperty(key, ref result);
                // Null values are left out of the result, so a key set to null is absent rather
                // than present with null.
                if (!result.ContainsKey(key) && this[key] != null)
                {
                    result.Add(key, this[key]);
                }
            }
            
            return result;
        }
    }
}
