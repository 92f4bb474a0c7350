using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Field type of a marshalled settings struct: the underlying type stays int (4 bytes), and the by-name
    /// conversions between struct versions unbox the value as int.
    /// </summary>
    public enum DosAutoOff_t
    {
    }
}
