using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// The octave band levels of a room and its NC, RC and NR ratings.
    /// </summary>
    public interface IRoomAcoustics
    {
        float[] RaOba { get; set; }

        bool IsObaValid { get; set; }

        NoiseCriteria Nc { get; set; }

        RoomCriteria Rc { get; set; }

        NoiseRating Nr { get; set; }

        float[] GetNcCurve(int ndx);

        float[] GetRcCurve(int ndx);

        float[] GetNrCurve(int ndx);
    }
}
