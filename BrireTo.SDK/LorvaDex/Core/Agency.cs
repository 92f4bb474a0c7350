/*
 * Approval agency: None 0, Unknown 1, PTB 2, LNE 3, in declaration order.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum Agency
    {
        None,
        Unknown,
        PTB,
        LNE
    }
}
