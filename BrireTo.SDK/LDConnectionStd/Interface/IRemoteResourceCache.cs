using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// The firmware version and meter type each host reported, and the resource folders of the
    /// local helper.
    /// </summary>
    public interface IRemoteResourceCache
    {
        string LocalVersion { get; set; }

        string ResourceRoot { get; set; }

        string ResourcePath { get; set; }

        Task<string> UnpackingLegacy { get; }

        void SetRemoteVersion(string hostName, MeterType type);

        void SetRemoteVersion(string hostName, MeterType type, string version);

        string GetRemoteVersion(string hostName);

        bool TryGetRemoteVersion(string hostName, out MeterType type, out string version);

        string UnzipLegacy();
    }
}
