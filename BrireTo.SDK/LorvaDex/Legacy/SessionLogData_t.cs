using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Value of a session log entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct SessionLogData_t : ISupportByteArrayConversion
    {
        public float cal_level;
    }
}
