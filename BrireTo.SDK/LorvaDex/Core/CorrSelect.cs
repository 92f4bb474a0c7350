/*
 * Lists the CorrSelect choices as numbered values 0 to 5, each tagged with a DisplayString
 * attribute holding its display text; CORR_NONE, worth 0, is the value an unset field of this enum
 * holds.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum CorrSelect
    {
        [DisplayString("GIDS_none", DisplayStringType.DisplayString)] CORR_NONE          = 0,
        [DisplayString("FF:FF", DisplayStringType.DisplayString)]     CORR_FF_FF         = 1,
        [DisplayString("FF:RI", DisplayStringType.DisplayString)]     CORR_FF_RI         = 2,
        [DisplayString("2116 FF:RI", DisplayStringType.DisplayString)]   CORR_2116_FF_RI    = 3,
        [DisplayString("2116 FF:FF", DisplayStringType.DisplayString)]   CORR_2116_FF_FF    = 4,
        [DisplayString("2116 FF:90", DisplayStringType.DisplayString)]   CORR_2116_FF_90    = 5
    }
}
