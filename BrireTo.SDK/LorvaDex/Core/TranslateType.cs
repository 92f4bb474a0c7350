/*
 * Kinds of translation; Invalid is 0, the default, and HVM200Raw is 6.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum TranslateType
    {
        Invalid,
        Slmdl,
        Hvm200,
        Hvm100,
        Spartan,
        LDBin,
        HVM200Raw
    }
}
