/*
 * Holds one set of Rms, Sel, Peak and P90 values together with a start time and the audio record
 * number they come from.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class MarineMammalsData
    {
        public double Rms { get; set; }
        public double Sel { get; set; }
        public double Peak { get; set; }
        public double P90 { get; set; }
        public double StartTime { get; set; }
        public int AudioRecordNum { get; set; }

        /// <summary>
        /// Copies each argument unchanged, with audioRecNum going to AudioRecordNum; every property
        /// stays settable afterwards.
        /// </summary>
        public MarineMammalsData(double rms, double sel, double peak, double p90, double startTime, int audioRecNum)
        {
            Rms = rms;
            Sel = sel;
            Peak = peak;
            P90 = p90;
            StartTime = startTime;
            AudioRecordNum = audioRecNum;
        }
    }
}
