/*
 * Permission bits that combine with |; for example User | Admin is 6, and 0 has no name.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Flags]
    public enum UserPermissions
    {
        Guest = 1,
        User = 2,
        Admin = 4,
        Super = 8
    }
}
