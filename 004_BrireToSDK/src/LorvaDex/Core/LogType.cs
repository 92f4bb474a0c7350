namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The logs and log entry kinds of the application.
    /// </summary>
    public enum LogType
    {
        GeneralLog,
        Info,
        Error,
        Fault,
        Connect,
        Disconnect,
        Run,
        Stop,
        Pause,
        Resume,
        SoundRec,
        AudCalDbSync,
        MarineMammals
    }
}
