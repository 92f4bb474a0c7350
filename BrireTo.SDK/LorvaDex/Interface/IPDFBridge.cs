using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Saves PDF files that a page hands over as base64 text, and opens them.
    /// </summary>
    public interface IPDFBridge
    {
        Task<string> SavePDF2(string body, string name, bool silent);
        Task SavePDF(string body, string name);
        void OpenPDF(string name);
    }
}
