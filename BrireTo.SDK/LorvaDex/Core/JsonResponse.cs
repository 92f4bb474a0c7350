/*
 * Pairs a raw response with a parsed JSON token. The copy constructor takes status, error fields
 * and non-empty data from any raw response, and takes the token only from a source that is itself
 * a JSON response. Disposal drops the token before the base class releases its data.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class JsonResponse : RawResponse, IJsonResponse
    {
        public JToken Json { get; set; }

        public JsonResponse() { }

        public JsonResponse(IRawResponse raw)
        {
            if (raw != null)
            {
                Success = raw.Success;
                Error = raw.Error;
                ErrorMsg = raw.ErrorMsg;

                if (raw.HasData)
                {
                    Data = raw.Data;
                }
            }

            // This runs even when raw is null, so Json is an empty JObject rather than null after
            // this constructor.
            var j = raw as IJsonResponse;
            Json = j == null ? new JObject() : (j.Json ?? new JObject());
        }

        public override string ToString()
        {
            // The base text, the UTF-8 data, is used only when Json is null, as after Dispose.
            return Json?.ToString() ?? base.ToString();
        }

        private bool _isDisposed = false;
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Nothing to dispose that also implements IDisposable at this point
                    Json = null;
                }

                _isDisposed = true;
            }
            base.Dispose(disposing);
        }

    }
}
