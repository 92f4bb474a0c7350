using System.Collections.Generic;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// The records translated from one data file.
    /// </summary>
    public interface IDataFileInfo
    {
        IList<IDataRecordInfo> RecordList { get; }

        int BadRecordCount { get; set; }

        long DataStart { get; set; }
    }
}
