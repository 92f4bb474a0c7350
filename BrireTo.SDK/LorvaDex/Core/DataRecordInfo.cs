/*
 * Places one record in a data file by its index, name and byte positions, and keeps the record
 * object itself.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class DataRecordInfo : IDataRecordInfo
    {
        public ILDRecord Record { get; set; }

        public int Index { get; set; }

        public string Name { get; set; }

        public long StartPos { get; set; }

        public long EndPos { get; set; }

        public long Length { get; set; }

        /// <summary>
        /// Only Record is set here; Index, Name and the positions stay at their defaults until the
        /// caller fills them.
        /// </summary>
        public DataRecordInfo(ILDRecord record)
        {
            Record = record;
        }
    }
}
