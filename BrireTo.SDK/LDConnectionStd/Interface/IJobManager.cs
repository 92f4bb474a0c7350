using System;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// Ties started helper processes to the life of this application.
    /// </summary>
    public interface IJobManager
    {
        void AddProcess(IntPtr processHandle);
    }
}
