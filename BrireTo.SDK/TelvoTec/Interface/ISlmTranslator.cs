using System;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// The translator of SLM data files (.slmdl, .ldbin archives).
    /// </summary>
    public interface ISlmTranslator : ILanteNor
    {
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false);

        Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName);
    }
}
