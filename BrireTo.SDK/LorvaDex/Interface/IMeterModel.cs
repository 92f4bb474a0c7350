using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A meter (or the PC) as the SDK's caller knows it: its identity and its connection.
    /// </summary>
    public interface IMeterModel
    {
        string SerialNumber { get; set; }

        string HldVersion { get; }

        string ModelKey { get; }

        MeterType MeterType { get; }

        ILDConnection Connection { get; }
    }
}
