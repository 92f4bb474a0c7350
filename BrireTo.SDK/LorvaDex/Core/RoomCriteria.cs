
/*
 * Stores a room criteria result and builds its display label once, at construction. The
 * parameterless constructor leaves Display null and IsInValidRange false.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public class RoomCriteria
    {
        public int NumRc { get; set; }
        public float Lmf { get; set; }
        public float Qai { get; set; }
        public int Classification { get; set; }

        public bool IsInValidRange { get; }
        public string Display { get; }

        public RoomCriteria() { }

        public RoomCriteria(RaRcResult_t rc) : this(rc.NumRc, rc.Lmf, rc.Qai, rc.Classification) { }

        public RoomCriteria(int numRc, float lmf, float qai, int classification)
        {
            NumRc = numRc;
            Lmf = lmf;
            Qai = qai;
            Classification = classification;

            // The label uses the clamped value, but NumRc keeps the raw value. For example, if
            // MaxRc were 50, NumRc 55 would give "RC >50" and IsInValidRange false, while 35 would
            // give "RC-35".
            string sign = NumRc > GalneRo.MaxRc ? " >" : (NumRc < GalneRo.MinRc ? " <" : "-");
            numRc = NumRc > GalneRo.MaxRc ? GalneRo.MaxRc : (NumRc < GalneRo.MinRc ? GalneRo.MinRc : NumRc);
            IsInValidRange = (NumRc == numRc);

            Display = string.Format("RC{0}{1}",
                sign,
                numRc);
        }
    }
}
