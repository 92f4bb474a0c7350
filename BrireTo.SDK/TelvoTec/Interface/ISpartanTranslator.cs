using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// The translator of Spartan (.ld7) data files.
    /// </summary>
    public interface ISpartanTranslator : ILanteNor
    {
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blocks, int recordIndex, int numRecords);
    }
}
