using System.Net.Http;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// Gives the message handler (proxy, certificates, credentials) that HTTP clients of the SDK
    /// send through. Each call gives a new handler, as the client that takes it disposes it.
    /// </summary>
    public interface IHttpClientFactory
    {
        HttpMessageHandler GetHttpClientHandler();
    }
}
