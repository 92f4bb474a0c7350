/*
 * Tags a member with an unsigned ObaSize value; several may be applied to the same member.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class ObaSizeAttribute : Attribute {
        public readonly UInt32 ObaSize;

        public ObaSizeAttribute(uint obaSize) {
            ObaSize = obaSize;
        }
    }
}
