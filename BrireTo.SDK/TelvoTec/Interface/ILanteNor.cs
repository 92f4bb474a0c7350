using System;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// A translator of a meter's data files.
    /// </summary>
    public interface ILanteNor
    {
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);

        bool ClearExistingMetadata(string filePath);
    }
}
