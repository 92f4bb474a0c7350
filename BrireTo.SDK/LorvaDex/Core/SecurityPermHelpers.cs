/*
 * Turns a numeric permission level into a bracketed, localized role tag for display.
 */
using BrireTo.SDK.LDStrings.Properties;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SecurityPermHelpers
    {
        public static string GetSecurePermString(int permLevel)
        {
            string tag = string.Empty;
            // Flags are tested in the order Super, Admin, User, Guest, and the first match decides
            // the tag.
            UserPermissions perm = (UserPermissions)permLevel;

            if (perm.HasFlag(UserPermissions.Super))
            {
                tag = $"({Resources.GIDS_super})";
            }
            else if (perm.HasFlag(UserPermissions.Admin))
            {
                tag = $"({Resources.GIDS_admin})";
            }
            else if (perm.HasFlag(UserPermissions.User))
            {
                // A User match gives no tag even when Guest bits are also set, because the chain
                // stops here.
                tag = string.Empty;
            }
            else if (perm.HasFlag(UserPermissions.Guest))
            {
                tag = $"({Resources.GIDS_guest})";
            }
            else
            {
                tag = string.Empty;
            }

            return tag;
        }
    }
}
