/*
 * Index of a data file: one entry per record, a count of bad records, and the offset where the
 * data begins.
 */
using System.Collections.Generic;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class DataFileInfo : IDataFileInfo
    {
        public IList<IDataRecordInfo> RecordList { get; } = new List<IDataRecordInfo>();

        public int BadRecordCount { get; set; }

        public long DataStart { get; set; }
    }
}
