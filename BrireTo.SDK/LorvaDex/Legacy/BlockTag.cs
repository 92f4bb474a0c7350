using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Block tags of SLM data files and of the metadata blocks. Ordinary tags lie in [0, 54) with System = 0,
    /// Voice = 11 and Audio = 15; metadata tags are 10000 + n, and 10042-10047 are the metadata blocks
    /// (SlmTranslator). The values are written as uint block tags (MetaDataRecord).
    /// </summary>
    public enum BlockTag
    {
        System = 0,
        Settings = 1,
        Prefer = 2,
        Cal = 3,
        Overall = 4,
        OverallOverload = 5,
        GPS = 6,
        NoiseFloors = 7,
        CalHist = 8,
        CalCheck = 9,
        InternalOnly = 10,
        Voice = 11,
        Dose = 12,
        LnTable = 13,
        LnConfig = 14,
        Audio = 15,
        Excd = 16,
        ExcdRecord = 17,
        ExcdTH = 18,
        OverallProfile = 19,
        DailyNoise = 20,
        Weather = 21,
        EnvPreampInfo = 22,
        EnvPreampData = 23,
        SpectralLn = 24,
        Session = 25,
        VoiceComp = 26,
        AudioComp = 27,
        TimeHist = 28,
        Interval = 29,
        MHSimple = 30,
        Current = 31,
        FftOverallSpectraData = 32,
        FftOverallTriggerData = 33,
        FftMHData = 34,
        SystemMetrics = 35,
        EventTriggers = 36,
        PTBInfo = 37,
        RoomsOba = 38,
        RoomsNc = 39,
        RoomsRc = 40,
        RaT2 = 41,
        RaRT60Record = 42,
        RaAbtsLevel = 43,
        RaL1 = 44,
        RaL2 = 45,
        RaB2 = 46,
        GeneralInfo = 10042,
        EditBands = 10043,
        Comments = 10044,
        Rt60Decay = 10045,
        ChartInfo = 10046,
        SoundRecords = 10047,
        Manifest = 10048
    }
}
