/*
 * Reports which OS the process runs on through RuntimeInformation and reads a major and minor
 * version out of the OS description text. The Windows 10 check relies on that parsed major number.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class OSHelpers
	{
		public static bool IsWindows()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
		}

		public static bool IsMacOS()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		}

		public static bool IsLinux()
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
		}

		public static bool IsWindows10OrGreater()
		{
			bool retVal = false;

			if (IsWindows())
			{
				var (verString, major, minor, build) = GetOSVersion();
				// Any major of 10 or above counts. For example, "10.0" gives 10, which is true.
				// With no version found, major stays 0, which is false.
				retVal = major >= 10;
			}
			return retVal;
		}

		public static (string, int, int, int) GetOSVersion()
		{
			string versionString = RuntimeInformation.OSDescription;
			int major = 0;
			int minor = 0;
			int build = 0;
			// Takes the first two digit runs joined by a dot or comma. For example, "Microsoft
			// Windows 10.0.19045" yields "10.0", so build is not part of the match.
			Match match = Regex.Match(versionString, @"\d+[,.]\d+");

			if (match.Success)
			{
				versionString = match.Value;
				var versionParts = versionString.Split('.');

				if (versionParts.Length >= 1)
				{
					int.TryParse(versionParts[0], out major);
				}

				if (versionParts.Length >= 2)
				{
					int.TryParse(versionParts[1], out minor);
				}

				if (versionParts.Length >= 3)
				{
					int.TryParse(versionParts[2], out build);
				}
			}

			// With no match, the whole description comes back with all three numbers at 0.
			return (versionString, major, minor, build);
		}
	}
}
