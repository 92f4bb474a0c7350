/*
 * Sample rate choices numbered 0 to 3, from 48 kHz down to 8 kHz.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum SoundRecSampleRateX21
    {
        SR_SAMPLE_RATE_48KHZ = 0,
        SR_SAMPLE_RATE_24KHZ = 1,
        SR_SAMPLE_RATE_16KHZ = 2,
        SR_SAMPLE_RATE_8KHZ = 3
    };
}
