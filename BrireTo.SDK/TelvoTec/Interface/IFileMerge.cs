using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Merges two data files of one instrument into one file.
    /// </summary>
    public interface IFileMerge
    {
        /// <summary>
        /// Writes the merge of in1 and in2 to mergeFile and answers {"Result", "Message"}.
        /// </summary>
        Task<JObject> MergeFiles(string in1, string in2, string mergeFile);

        /// <summary>
        /// Whether the two records can be merged, and why not.
        /// </summary>
        (bool result, string issue) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2);
    }
}
