/*
 * Static lookups that link meters and update kinds to update file types, and link file types or
 * data extensions to file-dialog filters. GetFileType and GetUpdateType map in opposite directions
 * between (meter, update kind) pairs and UpdateFileType. GetFileFilter gives the extension pattern
 * and filter text for an update file type, and GetFilter is a string extension for data-file
 * extensions. Each lookup returns a fixed fallback for a key it does not know.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public static class FileTypes
    {
        /// <summary>
        /// Several meters share one file type; for example, M821, M721, M821SE, Pro616 and M721SE
        /// all use Mx21Firmware and Mx21Options. IntEt entries exist only for M831C and M831, and
        /// some meters, such as HVM100 and the calibrators, have a firmware entry but no options
        /// entry.
        /// </summary>
        private static Dictionary<(MeterType meterType, UpdateType updateType), UpdateFileType> _updateFileType =
            new Dictionary<(MeterType meterType, UpdateType updateType), UpdateFileType>
            {
                {(MeterType.M831C, UpdateType.Firmware), UpdateFileType.M831CFirmware},
                {(MeterType.M730, UpdateType.Firmware), UpdateFileType.M730Firmware},
                {(MeterType.M730IS, UpdateType.Firmware), UpdateFileType.M730Firmware },
                {(MeterType.MWD730, UpdateType.Firmware), UpdateFileType.M730Firmware },
                {(MeterType.M821, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
                {(MeterType.M721, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
                {(MeterType.M821SE, UpdateType.Firmware), UpdateFileType.Mx21Firmware },
                {(MeterType.Pro616, UpdateType.Firmware), UpdateFileType.Mx21Firmware },
                {(MeterType.M721SE, UpdateType.Firmware), UpdateFileType.Mx21Firmware },
                {(MeterType.M831, UpdateType.Firmware), UpdateFileType.M831Firmware},
                {(MeterType.MCAL1150, UpdateType.Firmware), UpdateFileType.CalSirenFirmware},
                {(MeterType.MCAL1200, UpdateType.Firmware), UpdateFileType.CalSirenFirmware},
                {(MeterType.MCAL1250, UpdateType.Firmware), UpdateFileType.CalSirenFirmware},
                {(MeterType.LxT, UpdateType.Firmware), UpdateFileType.LxTFirmware},
                {(MeterType.LxTse, UpdateType.Firmware), UpdateFileType.LxTFirmware},
                {(MeterType.HVM200, UpdateType.Firmware), UpdateFileType.Hvm200Firmware },
                {(MeterType.HVM100, UpdateType.Firmware), UpdateFileType.Hvm100Firmware },

                {(MeterType.M831C, UpdateType.Options), UpdateFileType.M831COptions},
                {(MeterType.M730, UpdateType.Options), UpdateFileType.M730Options},
                {(MeterType.M831, UpdateType.Options), UpdateFileType.M831Options},
                {(MeterType.M821, UpdateType.Options), UpdateFileType.Mx21Options},
                {(MeterType.M721, UpdateType.Options), UpdateFileType.Mx21Options},
                {(MeterType.M821SE, UpdateType.Options), UpdateFileType.Mx21Options },
                {(MeterType.Pro616, UpdateType.Options), UpdateFileType.Mx21Options },
                {(MeterType.M721SE, UpdateType.Options), UpdateFileType.Mx21Options },
                {(MeterType.LxT, UpdateType.Options), UpdateFileType.LxTOptions},
                {(MeterType.LxTse, UpdateType.Options), UpdateFileType.LxTOptions},
                {(MeterType.HVM200, UpdateType.Options), UpdateFileType.Hvm200Options },
                {(MeterType.M831C, UpdateType.IntEt), UpdateFileType.IntEtFirmware },
                {(MeterType.M831, UpdateType.IntEt), UpdateFileType.IntEtFirmware },
            };
        /// <summary>
        /// A pair without an entry, such as (HVM100, Options), returns UpdateFileType.Unknown.
        /// </summary>
        public static UpdateFileType GetFileType(MeterType meterType, UpdateType updateType)
        {
            var unknown = UpdateFileType.Unknown;
            
            if (_updateFileType.TryGetValue((meterType, updateType), out var type))
            {
                unknown = type;
            }

            return unknown;
        }

        /// <summary>
        /// Each value pairs a file-name pattern with dialog filter text of the form label |
        /// pattern. M831Options and LxTOptions share the *.opt pattern, and there is no entry for
        /// Unknown.
        /// </summary>
        private static Dictionary<UpdateFileType, (string ext, string filter)> _filter =
            new Dictionary<UpdateFileType, (string ext, string filter)>
            {
                {UpdateFileType.M831CFirmware, ("*.fw831c", @"831C Firmware (*.fw831c) | *.fw831c")},
                {UpdateFileType.M730Firmware, ("*.fw730", @"Spartan Firmware (*.fw730) | *.fw730")},
                {UpdateFileType.Mx21Firmware, ("*.fwx21", @"Poseidon Firmware (*.fwx21) | *.fwx21")},
                {UpdateFileType.M831Firmware, ("831*.rom", @"831 Firmware (*.rom) | 831*.rom")},
                {UpdateFileType.LxTFirmware, ("LxT*.rom", @"LxT Firmware (*.rom) | LxT*.rom")},
                {UpdateFileType.Hvm200Firmware, ("*.fwhvm2", @"HVM200 Firmware (*.fwhvm2) | *.fwhvm2")},
                {UpdateFileType.Hvm100Firmware, ("*.fwhvm1", @"HVM100 Firmware (*.fwhvm1) | *.fwhvm1")},
                {UpdateFileType.IntEtFirmware, ("831-INT-ET*", @"INT-ET Firmware (831-INT-ET*)| 831-INT-ET*")},
                {UpdateFileType.CalSirenFirmware, ("*.fwcal", "Calibrator Firmware (*.fwcal) | *.fwcal")},

                {UpdateFileType.M831COptions, ("*.op831c", @"831C Options (*.op831c) | *.op831c")},
                {UpdateFileType.M730Options, ("*.op730", @"Spartan Options (*.op730) | *.op730")},
                {UpdateFileType.Mx21Options, ("*.opx21", @"Poseidon options (*.opx21) | *.opx21")},
                {UpdateFileType.M831Options, ("*.opt", @"831 Options (*.opt) | *.opt")},
                {UpdateFileType.LxTOptions, ("*.opt", @"LxT Options (*.opt) | *.opt")},
                {UpdateFileType.Hvm200Options, ("*.opHvm2", @"HVM200 Options (*.opHvm2) | *.opHvm2")},
            };

        /// <summary>
        /// Types without an entry, including Unknown, give two empty strings.
        /// </summary>
        public static (string ext, string filter) GetFileFilter(UpdateFileType key)
        {
            var val =  ("", "");
            if (_filter.TryGetValue(key, out var filter))
            {
                val = filter;
            }

            return val;
        }

        /// <summary>
        /// Matching ignores case and accepts the extension with or without its leading dot, so LD7,
        /// .ld7 and ld7 all give the Spartan filter; an unlisted extension gives an empty string.
        /// </summary>
        public static string GetFilter(this string ext)
        {
            string filter = string.Empty;
            switch (ext.ToLower())
            {
                case "slmdl":
                case ".slmdl":
                    filter = @"SLM Data File|*.slmdl";
                    break;
                case "ldbin":
                case ".ldbin":
                    filter = @"LDbin File|*.ldbin";
                    break;
                case ".hvm1":
                case "hvm1":
                    filter = @"HVM Data File|*.hvm1";
                    break;
                case ".hvm2":
                case "hvm2":
                    filter = @"HVM Data File|*.hvm2";
                    break;
                case "ld7":
                case ".ld7":
                    filter = @"Spartan Data File|*.ld7";
                    break;
                default:
                    // Nothing to do
                    break;
            }

            return filter;
        }

        /// <summary>
        /// Maps an update file type back to its update kind: firmware types give Firmware, options
        /// types give Options, and IntEtFirmware gives IntEt. Unknown and any unlisted value also
        /// give Firmware, so the result alone does not show whether the type was recognised.
        /// </summary>
        public static UpdateType GetUpdateType(UpdateFileType uft)
        {
            UpdateType t = UpdateType.Firmware;
            switch (uft)
            {
                case UpdateFileType.M831CFirmware:
                case UpdateFileType.M831Firmware:
                case UpdateFileType.Mx21Firmware:
                case UpdateFileType.M730Firmware:
                case UpdateFileType.LxTFirmware:
                case UpdateFileType.Hvm200Firmware:
                case UpdateFileType.Hvm100Firmware:
                case UpdateFileType.CalSirenFirmware:
                    t = UpdateType.Firmware;
                    break;
                case UpdateFileType.M831COptions:
                case UpdateFileType.M831Options:
                case UpdateFileType.Mx21Options:
                case UpdateFileType.M730Options:
                case UpdateFileType.LxTOptions:
                case UpdateFileType.Hvm200Options:
                    t = UpdateType.Options;
                    break;
                case UpdateFileType.IntEtFirmware:
                    t = UpdateType.IntEt;
                    break;
                default:
                    break;
            }

            return t;
        }

    }

}
