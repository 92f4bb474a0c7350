/*
 * The list of RT60 decay entries that a metadata block holds.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IRt60DecayMetaBlock
    {
        List<Rt60DecayInfo> Decays { get; set; }
    }
}
