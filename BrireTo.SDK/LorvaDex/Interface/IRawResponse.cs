namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A meter's reply as it came, before it is parsed.
    /// </summary>
    public interface IRawResponse : IQueryResponse
    {
        byte[] Data { get; set; }

        bool HasData { get; }
    }
}
