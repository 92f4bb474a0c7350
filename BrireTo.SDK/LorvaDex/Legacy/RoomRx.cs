namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A receiver position of a room measurement and its RT60 result.
    /// </summary>
    public class RoomRx
    {
        public MeasureRt60 T2 { get; set; } = new MeasureRt60();
    }
}
