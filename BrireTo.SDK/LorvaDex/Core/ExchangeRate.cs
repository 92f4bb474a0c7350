/*
 * Exchange rate choices numbered 0 to 3, from 3 dB up to 6 dB.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ExchangeRate
    {
        Ex3dB = 0,
        Ex4dB = 1,
        Ex5dB = 2,
        Ex6dB = 3
    }
}
