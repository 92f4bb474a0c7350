/*
 * Event data that carries two integer ids, OriginalID and DuplicateID.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class DuplicateResolutionEventArgs : EventArgs
	{
		public int OriginalID { get; set; }

		public int DuplicateID { get; set; }
	}
}
