using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Transducer units: the quantity in the high 16 bits (1 acceleration, 2 velocity, 3 displacement)
    /// and the index in FftCore's conversion tables in the low 16 bits. Firmware before 4.9.5 stored
    /// velocity and displacement one index lower (SlmBlockParser.CorrectXducerUnits).
    /// </summary>
    public enum XducerUnitsList
    {
        Velocity_ft_s = 0x20001,
        Velocity_in_s = 0x20002,
        Velocity_m_s = 0x20003,
        Velocity_cm_s = 0x20004,
        Velocity_mm_s = 0x20005,
        Displacement_in = 0x30002,
        Displacement_mm = 0x30005
    }
}
