using System;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// A translator of vibration meter (HVM) data files, which can fold records that follow each
    /// other in time into one.
    /// </summary>
    public interface IHvmTranslator : ILanteNor
    {
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);
    }
}
