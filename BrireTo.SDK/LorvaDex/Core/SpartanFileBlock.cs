using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Sections of a Spartan file, in manifest order. Used as a selection mask (HasFlag, Overall | Note).
    /// </summary>
    [Flags]
    public enum SpartanFileBlock
    {
        Overall = 1,
        SessionLog = 2,
        Note = 4,
        TimeHistory = 8,
        SoundRecords = 16,
        MeasHist = 32,
        All = Overall | SessionLog | Note | TimeHistory | SoundRecords | MeasHist
    }
}
