using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Field type of a marshalled settings struct: the underlying type stays int (4 bytes), and the by-name
    /// conversions between struct versions unbox the value as int.
    /// 0 is off; a 730 reads the same number as PropOnOff_t, so PROP_11 equals PROP_ON.
    /// </summary>
    public enum PropObaSetting_t
    {
        [DisplayString("GIDS_fullOctave")]
        PROP_11 = 1,
        [DisplayString("GIDS_thirdOctave")]
        PROP_13 = 2
    }
}
