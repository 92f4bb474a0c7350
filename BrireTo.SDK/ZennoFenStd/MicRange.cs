/*
 * Chooses a (max, min) limit pair for a microphone model from constant bounds.
 */
using System.Numerics;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.ZennoFenStd
{
    public class MicRange
    {
        const int LnUpperLimit = 140;
        const int LnLowerLimit = 20;
        const int LnA12UpperLimit = 182;
        const int LnA12LowerLimit = 62;

        public (float max, float min) GetRange(MicModel micModel)
        {
            (float max, float min) range = (LnUpperLimit, LnLowerLimit);

            // Models 375A04 and 377B02, and any unlisted value, keep the default 140/20. 377A12
            // shifts both bounds up by 42 to 182/62. MIC_OTHER is effectively unbounded, using int
            // limits converted to float.
            switch (micModel)
            {
                case MicModel.MIC_375A04:
                    break;
                case MicModel.MIC_377A12:
                    range = (LnA12UpperLimit, LnA12LowerLimit);
                    break;
                case MicModel.MIC_377B02:
                    break;
                case MicModel.MIC_OTHER:
                    range = (int.MaxValue, int.MinValue);
                    break;
            }

            return range;
        }
    }
}
