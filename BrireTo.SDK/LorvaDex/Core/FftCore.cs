/*
 * Converts and labels transducer measurement units for spectrum data. A unit code keeps a category
 * in its upper 16 bits (1 acceleration, 2 velocity, 3 displacement) and a unit index in its lower
 * 16 bits, and ConvXducerUnits uses that split to pick a factor from one of three 6×6 tables.
 * GenerateUnitsConversionFunc wraps that factor into a per-value function, or uses a decibel
 * conversion when the transducer is off. GetDisplayUnitsString and GetSensitivityUnitsString
 * choose label text from the record's settings, and three private switches map codes to labels for
 * zero, one or two integrations.
 */
using System;
using System.Numerics;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FftCore
    {
        public FftCore() { }
        /// <summary>
        /// A category code is its number shifted left 16 bits: acceleration 0x00010000, velocity
        /// 0x00020000, displacement 0x00030000. These are the same values the label switches below
        /// use for index 0 of each category.
        /// </summary>
        private static readonly UInt32 XDUCER_TYPE_SHIFT = 16;
        private static readonly Int32 XDUCER_TYPE_ACCEL = (1 << (int)XDUCER_TYPE_SHIFT);
        private static readonly Int32 XDUCER_TYPE_VELOC = (2 << (int)XDUCER_TYPE_SHIFT);
        private static readonly Int32 XDUCER_TYPE_DISPL = (3 << (int)XDUCER_TYPE_SHIFT);
        private static readonly UInt32 XDUCER_TYPE_MASK = 0xFFFF0000;
        private static readonly UInt32 XDUCER_VALUE_MASK = 0x0000FFFF;
        /// <summary>
        /// Each table is 6×6, so only unit indices 0 to 5 are looked up; higher indices fall
        /// through to a factor of 1.
        /// </summary>
        private static readonly UInt32 NUM_XDUCER_ACCELERATION = 6;
        private static readonly UInt32 NUM_XDUCER_VELOCITY = 6;
        private static readonly UInt32 NUM_XDUCER_DISPLACEMNT = 6;
        /// <summary>
        /// The row is the source unit index and the column is the target index, so an entry is how
        /// many target units equal one source unit; for example [0,3] = 9.80665 turns g into m/s².
        /// </summary>
        private static readonly Single[,] accel_conv = new Single[,]
        {
            //                  MsSq      FtSq      InSq         MSq      CmSq      MmSq
            /* XDUCER_ACCELERATION_GEES */    { 1.0f,   32.17405f, 386.0886f,  9.80665f, 980.665f, 9806.65f },
            /* XDUCER_ACCELERATION_MSq  */    { 0.0310809507f,    1.0f,    12.0f,   0.3048f,   30.48f,   304.8f   },
            /* XDUCER_ACCELERATION_InSq */    { 0.002590079f,  0.0833333333f,   1.0f, 0.0254f, 2.54f, 25.4f     },
            /* XDUCER_ACCELERATION_MpSq */    { 0.10197162f, 3.28084f, 39.37007874016f,    1.0f, 100.0f, 1000.0f },
            /* XDUCER_ACCELERATION_CpSq */    { 0.0010197163f, 0.0328084f, 0.393700787402f,  0.01f,   1.0f,   10.0f },
            /* XDUCER_ACCELERATION_MMpSq */   { 0.000101971615f, 0.00328084f, 0.0393700787f, 0.001f, 0.1f,   1.0f  }
        };
        /// <summary>
        /// Same row-from, column-to layout for velocity codes; for example [1,2] = 12 turns feet
        /// per second into inches per second.
        /// </summary>
        private static readonly Single[,] velocity_conv = new Single[,]
        {
                //     MEch            Ft        In            M          Cm          Mm
                /* XDUCER_VELOCITY_MEch */    { 1.0f,       0.0000833333333f, 0.001f, 0.0000254f, 0.00254f, 0.0254f},
                /* XDUCER_VELOCITY_Feet */    { 12000.0f,   1.0f,    12.0f, 0.3048f,   30.48f,   304.8f},
                /* XDUCER_VELOCITY_In   */    { 1000.0f,    0.0833333333f, 1.0f, 0.0254f, 2.54f,     25.4f },
                /* XDUCER_VELOCITY_Mps  */    { 39370.08f,  3.28084f, 39.37007874f,    1.0f, 100.0f,   1000.0f },
                /* XDUCER_VELOCITY_Cps  */    { 393.7008f,  0.0328084f, 0.393700787f,  0.01f,   1.0f,   10.0f},
                /* XDUCER_VELOCITY_Mmps */    { 39.37008f,  0.00328084f, 0.0393700787f, 0.001f, 0.1f,    1.0f}
        };
        /// <summary>
        /// Displacement factors, with the same layout and the same numbers as the velocity table.
        /// </summary>
        private static readonly Single[,] displacemnt_conv = new Single[,]
        {
                        /* Mils          Ft        In            M          Cm          Mm      */
                /* XDUCER_DISPLACEMNT_Mils */    { 1.0f,       0.0000833333333f, 0.001f, 0.0000254f, 0.00254f, 0.0254f},
                /* XDUCER_DISPLACEMNT_Feet */    { 12000.0f,   1.0f,    12.0f, 0.3048f,   30.48f,   304.8f},
                /* XDUCER_DISPLACEMNT_In   */    { 1000.0f,    0.0833333333f, 1.0f, 0.0254f, 2.54f,     25.4f },
                /* XDUCER_DISPLACEMNT_M    */    { 39370.08f,  3.28084f, 39.37007874f,    1.0f, 100.0f,   1000.0f },
                /* XDUCER_DISPLACEMNT_Cm   */    { 393.7008f,  0.0328084f, 0.393700787f,  0.01f,   1.0f,   10.0f},
                /* XDUCER_DISPLACEMNT_Mm   */    { 39.37008f,  0.00328084f, 0.0393700787f, 0.001f, 0.1f,    1.0f}
        };
        /// <summary>
        /// Returns the factor that turns a value in UnitsFrom into UnitsTo. Equal codes, codes from
        /// different categories and indices of 6 or more all give 1, so a result of 1 does not show
        /// whether a conversion took place. For example, 0x00010000 to 0x00010003 splits into
        /// category 0x10000 with indices 0 and 3, which gives accel_conv[0,3] = 9.80665.
        /// </summary>
        public static Single ConvXducerUnits(Int32 UnitsFrom, Int32 UnitsTo)
        {
            Single mult = 1;
            Int32 i1, i2, i3, i4;

            // Just return a multiplier of 1 if there is no conversion to be done.
            if (UnitsFrom != UnitsTo)
            {
                // Masking splits each code into its category (upper half) and index (lower half).
                // A masked index is never negative, so only its upper bound needs checking.
                i1 = (Int32)(UnitsFrom & XDUCER_TYPE_MASK);
                i2 = (Int32)(UnitsFrom & XDUCER_VALUE_MASK);
                i3 = (Int32)(UnitsTo & XDUCER_TYPE_MASK);
                i4 = (Int32)(UnitsTo & XDUCER_VALUE_MASK);

                // Both codes must share a category; mixing, say, acceleration and velocity skips
                // every branch and leaves mult at 1.
                if (XDUCER_TYPE_ACCEL == i1 && XDUCER_TYPE_ACCEL == i3 &&
                     i2 < NUM_XDUCER_ACCELERATION && i4 < NUM_XDUCER_ACCELERATION)
                {
                    mult = accel_conv[i2, i4];
                }
                else if (XDUCER_TYPE_VELOC == i1 && XDUCER_TYPE_VELOC == i3 &&
                         i2 < NUM_XDUCER_VELOCITY && i4 < NUM_XDUCER_VELOCITY)
                {
                    mult = velocity_conv[i2, i4];
                }
                else if (XDUCER_TYPE_DISPL == i1 && XDUCER_TYPE_DISPL == i3 &&
                         i2 < NUM_XDUCER_DISPLACEMNT && i4 < NUM_XDUCER_DISPLACEMNT)
                {
                    mult = displacemnt_conv[i2, i4];
                }
            }
            return mult;
        }

        /// <summary>
        /// Builds a per-value converter from the record's settings. When the transducer is off,
        /// every value goes through a decibel conversion. Otherwise the unit factor is computed
        /// once here and captured, so later changes to the record's units do not alter the returned
        /// function.
        /// </summary>
        public static Func<float, float> GenerateUnitsConversionFunc(ISlmRecord slmRecord, int displayUnitsOverride = -1)
        {
            if (!slmRecord.XducerEnable)
            {
                return f => SlmConvert.ToDecibels(f, true);
            }

            // Only -1 selects the user's FFT display units; any other value, including other
            // negatives, is passed to ConvXducerUnits as a unit code.
            if (displayUnitsOverride == -1)
            {
                displayUnitsOverride = slmRecord.UserProperties.FftUserXducerUnits.data;
            }
            var conv = FftCore.ConvXducerUnits(slmRecord.SysProperties.XducerUnits.data, displayUnitsOverride);

            // The square root of the input is scaled: f = 4 with a g-to-m/s² factor gives 2 ×
            // 9.80665 ≈ 19.61.
            return f => (float)(Math.Sqrt(f) * conv);
        }

        /// <summary>
        /// Unit text is returned only when the transducer is enabled and InstrumentMode is 2;
        /// otherwise the result is dB. A negative override falls back to the record's FFT display
        /// units or FFT integration setting.
        /// </summary>
        public static string GetDisplayUnitsString(ISlmRecord slmRecord, int displayUnitsOverride = -1, int integrationOverride = -1)
        {
            var isXducerEnabled = slmRecord.SysProperties.XducerEnable.data > 0;
            var displayUnits = displayUnitsOverride >= 0 ? displayUnitsOverride : slmRecord.UserProperties.FftUserXducerUnits.data;
            if (integrationOverride < 0)
            {
                integrationOverride = slmRecord.MeasProperties.FftIntegration.data;
            }

            string displayUnitsString;
            if (isXducerEnabled && slmRecord.MeasProperties.InstrumentMode.data == 2)
            {
                // Integration 0 keeps the base units, 1 selects single-integration labels, and any
                // other value, such as 2, selects double-integration labels.
                if (integrationOverride == 0)
                {
                    displayUnitsString = GetDisplayUnits(displayUnits, slmRecord);
                }
                else if (1 == integrationOverride)
                {
                    displayUnitsString = GetSingleIntegrationUnits(displayUnits, slmRecord);
                }
                else
                {
                    displayUnitsString = GetDoubleIntegrationUnits(displayUnits, slmRecord);
                }
            }
            else
            {
                displayUnitsString = "dB";
            }
            return displayUnitsString;
        }



        /// <summary>
        /// Labels sensitivity with the record's own XducerUnits rather than the FFT display units
        /// and never applies integration; the result is dB when the transducer is disabled.
        /// </summary>
        public static string GetSensitivityUnitsString(ISlmRecord slmRecord, int displayUnitsOverride = -1)
        {
            string sensitiveUnitString;
            if (slmRecord.SysProperties.XducerEnable.data > 0)
            {
                var displayUnits = displayUnitsOverride >= 0 ? displayUnitsOverride : slmRecord.XducerUnits;
                sensitiveUnitString = GetDisplayUnits(displayUnits, slmRecord);
            }
            else
            {
                sensitiveUnitString = "dB";
            }

            return sensitiveUnitString;
        }

        /// <summary>
        /// Code 0 uses the record's custom unit text, and any unlisted code, including indices of 6
        /// or more, falls back to m/s².
        /// </summary>
        private static string GetDisplayUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    return slmRecord.SysProperties.XducerUnitsCustom.ToString();
                case 0x00010000:
                    return "g";
                case 0x00010001:
                    return "ft/s²";
                case 0x00010002:
                    return "in/s²";
                case 0x00010003:
                    return "m/s²";
                case 0x00010004:
                    return "cm/s²";
                case 0x00010005:
                    return "mm/s²";
                case 0x00020000:
                    return "mil/s";
                case 0x00020001:
                    return "ft/s";
                case 0x00020002:
                    return "in/s";
                case 0x00020003:
                    return "m/s";
                case 0x00020004:
                    return "cm/s";
                case 0x00020005:
                    return "mm/s";
                case 0x00030000:
                    return "mils";
                case 0x00030001:
                    return "ft";
                case 0x00030002:
                    return "inches";
                case 0x00030003:
                    return "m";
                case 0x00030004:
                    return "cm";
                case 0x00030005:
                    return "mm";
                default:
                    return "m/s²";
            }
        }

        /// <summary>
        /// After one integration, acceleration codes get velocity labels and velocity codes get
        /// displacement labels; displacement codes have no case and, like other unlisted codes,
        /// give m/s.
        /// </summary>
        private static string GetSingleIntegrationUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    return slmRecord.SysProperties.XducerUnitsCustom.ToString();
                case 0x00010000:
                    return "g·s";
                case 0x00010001:
                    return "ft/s";
                case 0x00010002:
                    return "in/s";
                case 0x00010003:
                    return "m/s";
                case 0x00010004:
                    return "cm/s";
                case 0x00010005:
                    return "mm/s";
                case 0x00020000:
                    return "mil";
                case 0x00020001:
                    return "ft";
                case 0x00020002:
                    return "in";
                case 0x00020003:
                    return "m";
                case 0x00020004:
                    return "cm";
                case 0x00020005:
                    return "mm";
                default:
                    return "m/s";
            }
        }
        /// <summary>
        /// After two integrations, only acceleration codes are mapped, to displacement labels;
        /// velocity, displacement and other unlisted codes give m/s.
        /// </summary>
        private static string GetDoubleIntegrationUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    return slmRecord.SysProperties.XducerUnitsCustom.ToString();
                case 0x00010000:
                    return "g·s²";
                case 0x00010001:
                    return "ft";
                case 0x00010002:
                    return "in";
                case 0x00010003:
                    return "m";
                case 0x00010004:
                    return "cm";
                case 0x00010005:
                    return "mm";
                default:
                    return "m/s";
            }
        }
    }
}
