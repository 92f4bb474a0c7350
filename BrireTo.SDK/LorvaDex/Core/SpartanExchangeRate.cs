using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Exchange rate in dB (the value is printed as "{0} dB" and compared with 3..6). GetIndex gives the
    /// position in GalneRo.ExchangeRateConstant.
    /// </summary>
    public enum SpartanExchangeRate
    {
        [IndexOf(0)]
        Ex3dB = 3,
        [IndexOf(1)]
        Ex4dB = 4,
        [IndexOf(2)]
        Ex5dB = 5,
        [IndexOf(3)]
        Ex6dB = 6
    }
}
