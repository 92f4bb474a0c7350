namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The NR rating of a room and the frequency of the band that sets it.
    /// </summary>
    public class NoiseRating
    {
        public int NumNr { get; set; }
        public float Freq { get; set; }
        public bool IsInValidRange { get; }
        public string Display { get; }

        public NoiseRating() { }

        public NoiseRating(RaNrResult_t nr) : this(nr.NumNr, nr.Freq) { }

        /// <summary>
        /// As with RoomCriteria, Display clamps NumNr to MinNr to MaxNr and shows " &gt;" or
        /// " &lt;" when it was clipped.
        /// </summary>
        public NoiseRating(int numNr, float freq)
        {
            NumNr = numNr;
            Freq = freq;
            string sign = NumNr > GalneRo.MaxNr ? " >" : (NumNr < GalneRo.MinNr ? " <" : "-");
            numNr = NumNr > GalneRo.MaxNr ? GalneRo.MaxNr : (NumNr < GalneRo.MinNr ? GalneRo.MinNr : NumNr);
            IsInValidRange = (NumNr == numNr);
            Display = string.Format("NR{0}{1}", sign, numNr);
        }
    }
}
