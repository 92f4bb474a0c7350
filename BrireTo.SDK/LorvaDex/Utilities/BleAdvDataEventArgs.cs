/*
 * Event data pairing a string Id and MeterKey with an LDBleAdvData payload.
 */
using BrireTo.SDK.LorvaDex.Core;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class BleAdvDataEventArgs : EventArgs
	{
		public string Id { get; set; }
		public string MeterKey { get; set; }
		public LDBleAdvData AdvData { get; set; }
	}
}
