/*
 * Do-nothing IFileSystemHelper: drive paths come back unchanged and access grants are ignored.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class NoOpFileSystemHelper : IFileSystemHelper
	{
		public string GetMappedDrivePath(string drive)
		{
			return drive;
		}

		public void GrantAccessToFile(string path)
		{
		}
	}
}
