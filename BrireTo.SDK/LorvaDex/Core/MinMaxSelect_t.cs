using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Field type of a marshalled settings struct: the underlying type stays int (4 bytes), and the by-name
    /// conversions between struct versions unbox the value as int.
    /// </summary>
    public enum MinMaxSelect_t
    {
        [DisplayString("GIDS_minAndMax")]
        MIN_AND_MAX = 0,
        [DisplayString("GIDS_minOnly")]
        MIN_ONLY = 1,
        [DisplayString("GIDS_maxOnly")]
        MAX_ONLY = 2,
        [DisplayString("GIDS_off")]
        MIN_MAX_OFF = 3
    }
}
