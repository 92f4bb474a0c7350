/*
 * The format an audio block is held in; Unknown is the default zero value.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum AudioFormat
    {
        Unknown,
        Wave,
        Ogg
    }
}
