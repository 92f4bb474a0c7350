using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A sound level meter record: its transducer and its system, preference and settings blocks.
    /// </summary>
    public interface ISlmRecord : ILDRecord
    {
        bool XducerEnable { get; }

        int XducerUnits { get; }

        InstrumentMode Mode { get; }

        uint PurOptions { get; }

        bool MeasSnapShotEnable { get; }

        bool EnableExceedAudioSnapshot { get; }

        SystemSettings_t SysProperties { get; }

        UserPreferences_t UserProperties { get; }

        MeasControls_t MeasProperties { get; }
    }
}
