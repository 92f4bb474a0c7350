namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The logs: each is written to its own file, named after the member, at its own level.
    /// </summary>
    public enum LogType
    {
        [DisplayString("General program events", DisplayStringType.Tooltip)]
        GeneralLog,
        [DisplayString("Synchronization of the audiometer calibration database", DisplayStringType.Tooltip)]
        AudCalDbSync,
        [DisplayString("Marine mammal protection processing", DisplayStringType.Tooltip)]
        MarineMammals,
        [DisplayString("Information on helper processes", DisplayStringType.Tooltip)]
        Info,
        [DisplayString("Errors of helper processes", DisplayStringType.Tooltip)]
        Error
    }
}
