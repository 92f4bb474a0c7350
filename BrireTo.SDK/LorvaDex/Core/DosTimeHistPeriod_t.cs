using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Field type of a marshalled settings struct: the underlying type stays int (4 bytes), and the by-name
    /// conversions between struct versions unbox the value as int.
    /// Also read from the time history header (SpartanTimeHistParserV2 casts a short).
    /// </summary>
    public enum DosTimeHistPeriod_t
    {
        [DisplayString("1 s")]
        DTH_PERIOD_1S = 0,
        [DisplayString("5 s")]
        DTH_PERIOD_5S = 1,
        [DisplayString("15 s")]
        DTH_PERIOD_15S = 2,
        [DisplayString("30 s")]
        DTH_PERIOD_30S = 3,
        [DisplayString("60 s")]
        DTH_PERIOD_60S = 4
    }
}
