/*
 * Export formats, named in lower case; xlsx is 0, the default.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ExportFileType
    {
        xlsx,
        slmdl,
        hvm2,
        hvm1,
        ld7,
        ldbin
    }
}
