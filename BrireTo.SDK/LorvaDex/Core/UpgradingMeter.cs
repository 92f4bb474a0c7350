/*
 * Settable record describing one meter upgrade: the meter's serial number, model, host and port,
 * the project id and the kind of upgrade. It also holds the previous firmware, Ble and options
 * versions and the new firmware and Ble versions.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Core {

    public class UpgradingMeter {
        public string SerialNumber { get; set; }

        public MeterType Model { get; set; }

        public string Host { get; set; }

        public Int32 Port { get; set; }

        public Int32 ProjectId { get; set; }

        public UpgradeType TypeOfUpgrade { get; set; }

        public String PrevFirmwareVersion { get; set; }

        public String PrevBleVersion { get; set; }

        public UInt32 PrevOptionsVersion { get; set; }

        public String NewFirmwareVersion { get; set; }

        public String NewBleVersion { get; set; }
    }
}
