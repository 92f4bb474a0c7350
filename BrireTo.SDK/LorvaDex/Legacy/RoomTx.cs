namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A source position of a room measurement and its receiver.
    /// </summary>
    public class RoomTx
    {
        public RoomRx Rx { get; set; } = new RoomRx();
    }
}
