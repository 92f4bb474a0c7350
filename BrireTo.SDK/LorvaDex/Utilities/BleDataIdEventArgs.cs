/*
 * Event data carrying raw bytes for an Id, with connection-state and advertising-data flags.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class BleDataIdEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public string Id { get; set; }
        public bool IsConnected { get; set; }
        public bool IsAdvertisingData { get; set; }
    }
}
