/*
 * A metadata block holding one settable GeneralInfo.
 */
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IGeneralMetaBlock
    {
        GeneralInfo GeneralInfo { get; set; }
    }
}
