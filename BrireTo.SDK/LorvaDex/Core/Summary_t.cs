using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The last section of a 2560-byte vibration meter record, after the 1920-byte time history
    /// (at byte 1976). It is HvmTranslator.LastSectionLength (260) bytes long; the run time lies
    /// at HvmTranslator.RunTimeOffset (2222, i.e. 246 here) and the file register number at
    /// HvmTranslator.FileRegisterOffset (2235, i.e. 259 here). Levels are raw values that
    /// HvmConvert.GetLevelInMeters decodes; the date and time are BCD bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 260), Serializable]
    public struct Summary_t
    {
        [FieldOffset(0)] public UInt16 TimeHistoryIndex;    // next slot of the circular time history
        [FieldOffset(2)] public UInt16 NumberofWraps;
        [FieldOffset(4)] public byte Year;                 // two digits
        [FieldOffset(5)] public byte Month;
        [FieldOffset(6)] public byte Day;
        [FieldOffset(7)] public byte Hour;
        [FieldOffset(8)] public byte Minute;
        [FieldOffset(9)] public byte Second;
        [FieldOffset(10)] public Int16 AminXaxis;
        [FieldOffset(12)] public Int16 AmaxXaxis;
        [FieldOffset(14)] public Int16 AmpXaxis;
        [FieldOffset(16)] public Int16 AeqXaxis;
        [FieldOffset(18)] public Int16 AminYaxis;
        [FieldOffset(20)] public Int16 AmaxYaxis;
        [FieldOffset(22)] public Int16 AmpYaxis;
        [FieldOffset(24)] public Int16 AeqYaxis;
        [FieldOffset(26)] public Int16 AminZaxis;
        [FieldOffset(28)] public Int16 AmaxZaxis;
        [FieldOffset(30)] public Int16 AmpZaxis;
        [FieldOffset(32)] public Int16 AeqZaxis;
        [FieldOffset(34)] public Int16 AminSum;
        [FieldOffset(36)] public Int16 AmaxSum;
        [FieldOffset(38)] public Int16 AmpSum;
        [FieldOffset(40)] public Int16 AeqSum;
        [FieldOffset(42)] public Int16 AvdvX;
        [FieldOffset(44)] public Int16 AvdvY;
        [FieldOffset(46)] public Int16 AvdvZ;
        [FieldOffset(48)] public Int16 AvdvSum;
        [FieldOffset(246)] public Int16 RunSeconds;
        [FieldOffset(248)] public Int16 RunMinutes;
        [FieldOffset(250)] public Int16 RunHours;
        [FieldOffset(252)] public Int16 RunInterrupted;     // non-zero when the run was interrupted
        [FieldOffset(259)] public byte FileID;              // the file register number
    }
}
