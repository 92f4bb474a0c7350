/*
 * Numbers each meter model and tags it with exactly one MeterCategory attribute, and that
 * attribute is what groups the models into families. The numbers are part of stored ids, so
 * renumbering or reusing a value changes which model an existing id names.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Meter models. The value is printed as three hex digits in unique file ids; MeterCategory
    /// groups the families for IsInSameCategory.
    /// </summary>
    public enum MeterType
    {
        /// <summary>
        /// Zero is also the default of an unset MeterType, so a model that was never set falls into
        /// category None.
        /// </summary>
        [MeterCategory(MeterCategory.None)]
        Unknown = 0,
        [MeterCategory(MeterCategory.Slm)]
        LxT = 1,
        [MeterCategory(MeterCategory.Slm)]
        LxTse = 2,
        [MeterCategory(MeterCategory.Slm)]
        M831 = 3,
        [MeterCategory(MeterCategory.Slm)]
        M831C = 4,
        [MeterCategory(MeterCategory.Vibration)]
        HVM100 = 5,
        [MeterCategory(MeterCategory.Vibration)]
        HVM200 = 6,
        [MeterCategory(MeterCategory.Dosimeter)]
        M730 = 7,
        [MeterCategory(MeterCategory.Dosimeter)]
        M730IS = 8,
        [MeterCategory(MeterCategory.Dosimeter)]
        MWD730 = 9,
        /// <summary>
        /// The Spartan models form their own category and are not grouped with the Slm family
        /// above.
        /// </summary>
        [MeterCategory(MeterCategory.SpartanSlm)]
        M821 = 10,
        [MeterCategory(MeterCategory.SpartanSlm)]
        M721 = 11,
        [MeterCategory(MeterCategory.SpartanSlm)]
        M821SE = 12,
        [MeterCategory(MeterCategory.SpartanSlm)]
        M721SE = 13,
        [MeterCategory(MeterCategory.SpartanSlm)]
        Pro616 = 14,
        [MeterCategory(MeterCategory.Calibrator)]
        MCAL1150 = 15,
        [MeterCategory(MeterCategory.Calibrator)]
        MCAL1200 = 16,
        [MeterCategory(MeterCategory.Calibrator)]
        MCAL1250 = 17,
        [MeterCategory(MeterCategory.Pdr)]
        PDR300 = 18,
        [MeterCategory(MeterCategory.Pdr)]
        PDR400 = 19,
        [MeterCategory(MeterCategory.Pdr)]
        PDR500 = 20,
        [MeterCategory(MeterCategory.Pdr)]
        PDRFDP = 21,
        [MeterCategory(MeterCategory.Pdr)]
        PDRHT = 22,
        /// <summary>
        /// 23 is 0x17, so DirectIo prints as 017 in a three hex digit id.
        /// </summary>
        [MeterCategory(MeterCategory.DirectIo)]
        DirectIo = 23
    }
}
