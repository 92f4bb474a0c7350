/*
 * Defines the general-information metadata block and its payload, four free-text fields for user,
 * location, job description and note.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class GeneralInfo : BrireTo.SDK.LorvaDex.Interface.IGeneralInfo
    {
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// All four strings start empty rather than null, so readers can use them without a null
        /// check.
        /// </summary>
        public GeneralInfo()
        {
            User = string.Empty;
            Location = string.Empty;
            JobDescription = string.Empty;
            Note = string.Empty;
        }
    }

    /// <summary>
    /// The block always starts with its own GeneralInfo instance.
    /// </summary>
    public class GeneralMetaBlock : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, IGeneralMetaBlock
    {
        public BlockTag BlockTag { get; set; }
        public GeneralInfo GeneralInfo { get; set; }

        public GeneralMetaBlock()
        {
            BlockTag = BlockTag.GeneralInfo;
            GeneralInfo = new GeneralInfo();
        }

    }
}
