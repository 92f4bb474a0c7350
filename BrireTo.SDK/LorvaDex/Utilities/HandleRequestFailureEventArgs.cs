/*
 * Event data describing a failed HTTP request by its query, payload, response and cancellation
 * token, with a Retry flag that handlers can set.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class HandleRequestFailureEventArgs : EventArgs
    {
        public string Query { get; set; }
        public byte[] Payload { get; set; }
        public HttpResponseMessage Response { get; set; }
        public CancellationToken CancelationToken { get; set; }
        public bool Retry { get; set; }
    }
}
