using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// One record of a data file: the translated record and where it lies in the file.
    /// </summary>
    public interface IDataRecordInfo
    {
        ILDRecord Record { get; set; }

        int Index { get; set; }

        string Name { get; set; }

        long StartPos { get; set; }

        long EndPos { get; set; }

        long Length { get; set; }
    }
}
