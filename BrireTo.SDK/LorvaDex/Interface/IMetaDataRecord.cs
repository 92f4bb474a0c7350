namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The metadata kept with a data file: general info, edit bands, markers and charts.
    /// </summary>
    public interface IMetaDataRecord
    {
        IGeneralMetaBlock GeneralBlock { get; set; }

        IEditBandMetaBlock EditBandBlock { get; set; }

        ICommentMetaBlock MarkersBlock { get; set; }

        IChartMetaBlock ChartBlock { get; set; }

        string FileName { get; set; }

        bool IsModified { get; set; }

        bool IsReadOnlyFile { get; set; }

        string UniqueFileId { get; set; }
    }
}
