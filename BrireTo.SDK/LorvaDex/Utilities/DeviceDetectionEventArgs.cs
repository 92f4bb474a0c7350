/*
 * Event data describing one detected meter: how it is identified, the connection it was found on,
 * whether authentication is required, and its KnownMeterEntry.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class DeviceDetectionEventArgs : EventArgs
    {
        public MeterType MeterType { get; set; }
        public string SerialNumber { get; set; }
        public string Id { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public bool AuthRequired { get; set; }
        public KnownMeterEntry Entry { get; set; }
        public string MeterKey { get; set; }
    }
}
