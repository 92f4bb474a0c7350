namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// A frequency range of a spectrum, in Hz.
    /// </summary>
    public struct FrequencyRange
    {
        public float Start;
        public float End;

        public FrequencyRange(float start, float end)
        {
            Start = start;
            End = end;
        }
    }
}
