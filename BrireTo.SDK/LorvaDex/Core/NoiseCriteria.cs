namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The NC rating of a room, its tangency frequency and speech interference level.
    /// </summary>
    public class NoiseCriteria
    {
        public int NumNc { get; set; }
        public float Freq { get; set; }
        public float Sil { get; set; }
        public bool IsInValidRange { get; }
        public string Display { get; }

        public NoiseCriteria() { }

        public NoiseCriteria(RaNcResult_t nc) : this(nc.NumNc, nc.Freq, nc.Sil) { }

        /// <summary>
        /// As with RoomCriteria, Display clamps NumNc to MinNc to MaxNc and shows " &gt;" or
        /// " &lt;" when it was clipped.
        /// </summary>
        public NoiseCriteria(int numNc, float freq, float sil)
        {
            NumNc = numNc;
            Freq = freq;
            Sil = sil;
            string sign = NumNc > GalneRo.MaxNc ? " >" : (NumNc < GalneRo.MinNc ? " <" : "-");
            numNc = NumNc > GalneRo.MaxNc ? GalneRo.MaxNc : (NumNc < GalneRo.MinNc ? GalneRo.MinNc : NumNc);
            IsInValidRange = (NumNc == numNc);
            Display = string.Format("NC{0}{1}", sign, numNc);
        }
    }
}
