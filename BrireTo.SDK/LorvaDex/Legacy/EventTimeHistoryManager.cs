namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The time history of one event: its samples, each with ObaSize band levels.
    /// </summary>
    public class EventTimeHistoryManager
    {
        public int EventTHRecordVersion { get; set; }
        public int NumSamples { get; private set; }
        public int ObaSize { get; private set; }
        public EventTHRecord_t[] ETHRecs { get; private set; } = new EventTHRecord_t[0];

        public void SetNumVals(int numSamples, int obaSize)
        {
            NumSamples = numSamples;
            ObaSize = obaSize;
            ETHRecs = new EventTHRecord_t[numSamples];
            for (int i = 0; i < numSamples; i++)
            {
                ETHRecs[i].oba = new float[obaSize];
            }
        }
    }
}
