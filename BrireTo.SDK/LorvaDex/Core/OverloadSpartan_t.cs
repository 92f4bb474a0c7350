using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overload count and duration of one measurement history interval. Compared by value, as
    /// SpartanInterval.Equals needs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverloadSpartan_t : ISupportByteArrayConversion
    {
        public OverloadCountSpartan_t slm;

        public override bool Equals(object obj)
        {
            return obj is OverloadSpartan_t other && slm.count == other.slm.count && slm.duration == other.slm.duration;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)slm.count * 397) ^ slm.duration.GetHashCode();
            }
        }
    }
}
