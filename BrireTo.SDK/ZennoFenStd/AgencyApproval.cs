/*
 * Maps meter firmware version strings to an approving agency through a fixed table. It also builds
 * a colon-separated file identifier from the meter type, serial, timestamp and sequence number
 * written in hex. Every lookup scans the table in declaration order and takes the first match; the
 * GetAgency overloads return Unknown when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.ZennoFenStd
{
    public class AgencyApproval : IAgencyApproval
    {
        /// <summary>
        /// A version can appear more than once for different meter types. In the current rows each
        /// repeated version keeps the same agency, so for listed pairs the version-only lookup
        /// gives the same answer as the typed one.
        /// </summary>
        public static readonly AgencyFirmware_t[] AgencyFirmware = new[]
        {
            new AgencyFirmware_t { Version = "01.0.0P0", MeterType = MeterType.M831C, Agency = Agency.PTB },
            new AgencyFirmware_t { Version = "03.3.0P0", MeterType = MeterType.M831C, Agency = Agency.PTB },
            new AgencyFirmware_t { Version = "01.0.0L0", MeterType = MeterType.M831C, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "04.6.2P0", MeterType = MeterType.M831C, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "04.9.2P2", MeterType = MeterType.M831C, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "5.2.0P2", MeterType = MeterType.M831C, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "1.000P00", MeterType = MeterType.M821SE, Agency = Agency.PTB },
            new AgencyFirmware_t { Version = "1.500P10", MeterType = MeterType.M821SE, Agency = Agency.PTB },
            new AgencyFirmware_t { Version = "1.500P10", MeterType = MeterType.Pro616, Agency = Agency.PTB },
            new AgencyFirmware_t { Version = "1.000L00", MeterType = MeterType.M821SE, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "1.500P11", MeterType = MeterType.M821SE, Agency = Agency.LNE },
            new AgencyFirmware_t { Version = "1.500P11", MeterType = MeterType.Pro616, Agency = Agency.LNE }
        };

        public Agency GetAgency(string version)
        {
            var found = AgencyFirmware.Where(x => x.Version == version).ToList();
            if (!found.Any())
                return Agency.Unknown;

            return found[0].Agency;
        }
        public Agency GetAgency(string version, MeterType meterType)
        {
            var found = AgencyFirmware.Where(x => x.Version == version && x.MeterType == meterType).ToList();
            if (!found.Any())
                return Agency.Unknown;

            return found[0].Agency;
        }
        /// <summary>
        /// Returns None when the option is disabled, without consulting the table. When it is
        /// enabled, a missing pair gives Unknown.
        /// </summary>
        public Agency GetAgency(string version, MeterType meterType, bool enabled)
        {
            Agency agency = Agency.None;
            if (enabled)
            {
                var found = AgencyFirmware.Where(x => x.Version == version && x.MeterType == meterType).ToList();
                agency = found.Any() ? found[0].Agency : Agency.Unknown;
            }

            return agency;
        }

        /// <summary>
        /// Example: meter type value 5, serial "12345", timestamp 0x100000002 and sequence 7 give
        /// "005:00003039:0000000100000002:00000007". Any exception, such as one from a null serial,
        /// leaves the empty string as the result.
        /// </summary>
        public string GetUniqueFileId(MeterType meterType, string serial, ulong timestamp, uint sequenceId)
        {
            string uniqueFileId = string.Empty;
            var uniqueFileConcat = new StringBuilder();
            try
            {
                string type = string.Format("{0:X3}", (int)meterType);

                // An empty serial also passes this test. A digit string too large for ulong fails
                // TryParse and leaves value 0, which gives "00000000". The high half is printed
                // only when it is nonzero, so the serial comes out as 8 or 16 hex digits.
                if (serial.All(c => c >= '0' && c <= '9'))
                {
                    ulong value;

                    ulong.TryParse(serial, out value);
                    uint valueLow = (uint)value;
                    uint valueHigh = (uint)(value >> 32);
                    serial = valueHigh > 0 ? string.Format("{0:X8}{1:X8}", valueHigh, valueLow) : string.Format("{0:X8}", valueLow);
                }
                else
                {
                    // Non-numeric serials of 24 characters or more are cut to their first 23.
                    serial = serial.Length < 24 ? serial : serial.Substring(0, 23);
                }

                uint timestampLow = (uint)timestamp;
                uint timestampHigh = (uint)(timestamp >> 32);

                string tt = timestampHigh > 0 ? string.Format("{0:X8}{1:X8}", timestampHigh, timestampLow) : string.Format("{0:X8}", timestampLow);
                string id = string.Format("{0:X8}", sequenceId);

                uniqueFileId = $"{type}:{serial}:{tt}:{id}";
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString(Int32.MaxValue);
            }

            return uniqueFileId;
        }

        public List<string> GetApprovedFirmwareList(MeterType meterType, Agency agency)
        {
            // Versions come back in table order, and an unmatched pair gives an empty list.
            return AgencyFirmware.Where(x => x.MeterType == meterType && x.Agency == agency).Select(y => y.Version).ToList();
        }
    }
}
