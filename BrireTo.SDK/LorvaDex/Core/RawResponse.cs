using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Wraps the raw reply bytes of a device query and turns them into JSON, recording every
    /// failure in ErrorMsg instead of throwing.
    /// </summary>
    public class RawResponse : QueryResponse, IRawResponse
    {
        public byte[] Data { get; set; }

        /// <summary>
        /// Null and zero-length arrays both count as having no data.
        /// </summary>
        public bool HasData => Data != null && Data.Length > 0;

        public RawResponse()
        {
        }

        public RawResponse(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// A null source leaves every field at its default. Data is shared with the source, not
        /// copied.
        /// </summary>
        public RawResponse(IRawResponse raw)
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
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and sanitizes them. Null or empty input returns an empty
        /// string, and a failure is logged while the partly decoded text is still returned.
        /// </summary>
        public string CleanRawDataViaRegex(byte[] rawData, JsonSanitization sanitization)
        {
            string json = string.Empty;
            try
            {
                if (rawData != null && rawData.Length > 0)
                {
                    json = Encoding.UTF8.GetString(rawData, 0, rawData.Length);
                    json = CleanRawDataViaRegex(json, sanitization);
                }
            }
            catch (Exception ex)
            {
                // clean didn't work, but keep trying anyway
                var exDetail = ex.ToFullExceptionString();
                var msg = $"CleanRawDataViaRegex(): Exception: {exDetail}";
                ErrorMsg = ErrorMsg.AppendMessage(msg);
            }
            return json;
        }

        /// <summary>
        /// The passes run in a fixed order: padding, then deleting tokens, then replacing invalid
        /// tokens with -99.9. A failing pass keeps the text from the earlier passes.
        /// </summary>
        public string CleanRawDataViaRegex(string result, JsonSanitization sanitization)
        {
            try
            {
                if (sanitization.HasFlag(JsonSanitization.WhitespacePadding))
                {
                    result = WhitespacePadding.Replace(result, ":");
                }
                if (sanitization.HasFlag(JsonSanitization.DeletableTokens))
                {
                    result = DeletableTokens.Replace(result, "");
                }
                if (sanitization.HasFlag(JsonSanitization.InvalidTokens))
                {
                    result = InvalidTokens.Replace(result, "-99.9");
                }
            }
            catch (Exception ex)
            {
                // clean didn't work, but keep trying anyway
                var exDetail = ex.ToFullExceptionString();
                var msg = $"CleanRawDataViaRegex(): Exception: {exDetail}";
                ErrorMsg = ErrorMsg.AppendMessage(msg);
            }
            return result;
        }

        public Task<string> CleanRawDataViaRegexAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(CleanRawDataViaRegex(rawData, sanitization));
        }

        /// <summary>
        /// Strips a trailing check block only when the last '*' is exactly the third to last
        /// character of the trimmed text. For example, "{...}*1A\n" is trimmed to "{...}*1A" and
        /// then cut to "{...}".
        /// Null input returns null.
        /// </summary>
        public string TruncateAtCheckChar(string data)
        {
            string result = data?.Trim();

            try
            {
                if (!string.IsNullOrEmpty(result) && result.Length >= 4)
                {
                    // regex can't search for '*' smartly, do it manually
                    int shouldBeIndex = result.Length - 3;
                    int lastIndex = result.LastIndexOf("*", StringComparison.InvariantCulture);

                    // By convention the '*' is the third to last character once trimmed
                    if (lastIndex == shouldBeIndex && lastIndex >= 0)
                    {
                        // Remove it and everything after it
                        result = result.Substring(0, lastIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                // clean didn't work, but keep trying anyway
                var exDetail = ex.ToFullExceptionString();
                var msg = $"TruncateAtCheckChar(): Exception: {exDetail}";
                ErrorMsg = ErrorMsg.AppendMessage(msg);
            }

            return result;
        }

        public Task<string> TruncateAtCheckCharAsync(string data)
        {
            return Task.FromResult(TruncateAtCheckChar(data));
        }

        public JToken ConvertRawDataToJson(JsonSanitization sanitization)
        {
            return ConvertRawDataToJson(Data, sanitization);
        }

        /// <summary>
        /// Always returns a token, an empty JObject when there is no data or parsing fails. Success
        /// is cleared only when parsing fails under All or on a non-parse exception.
        /// </summary>
        public JToken ConvertRawDataToJson(byte[] rawData, JsonSanitization sanitization)
        {
            JToken json = null;

            if (rawData != null && rawData.Length > 0)
            {
                string sanitized = string.Empty;
                try
                {
                    sanitized = CleanRawDataViaRegex(rawData, sanitization);
                    // The check block is removed after the regex passes and right before parsing,
                    // so the '*' test runs on the cleaned text.
                    if (sanitization.HasFlag(JsonSanitization.CheckChar))
                    {
                        sanitized = TruncateAtCheckChar(sanitized);
                    }

                    json = JToken.Parse(sanitized);
                }
                catch (JsonReaderException jex)
                {
                    var exDetail = jex.ToFullExceptionString();
                    string msg = "ConvertRawDataToJson: JsonReaderException: ";
                    // A parse failure under partial sanitization retries once with All. The
                    // recursion stops because a failure under All goes to the else branch.
                    if (sanitization != JsonSanitization.All)
                    {
                        msg = msg.AppendMessage("Invalid json detected, make sure this gets fixed in FW and HLD.");

                        // add the error and try again with a "clean() the string" via regex, as each substitution happens,
                        // certain device firmware version strings may need cased handled in the future.
                        var err = $"from RawResponse: {msg}, Sanitization = {sanitization}, rawData = {Encoding.UTF8.GetString(rawData, 0, rawData.Length)}";
                        ErrorMsg = ErrorMsg.AppendMessage(err);

                        json = ConvertRawDataToJson(rawData, JsonSanitization.All);
                    }
                    else
                    {
                        msg = msg.AppendMessage(exDetail);
                        Success = false;
                        ErrorMsg = ErrorMsg.AppendMessage(msg);
                    }
                }
                catch (Exception ex)
                {
                    // handle any other exception structural or otherwise here
                    var exDetail = ex.ToFullExceptionString();
                    var msg = $"ConvertRawDataToJson: Exception: {exDetail}";
                    Success = false;
                    ErrorMsg = ErrorMsg.AppendMessage(msg);
                }
            }

            return json ?? new JObject();
        }

        public Task<JToken> ConvertRawDataToJsonAsync(JsonSanitization sanitization)
        {
            return ConvertRawDataToJsonAsync(Data, sanitization);
        }

        public Task<JToken> ConvertRawDataToJsonAsync(byte[] rawData, JsonSanitization sanitization)
        {
            return Task.FromResult(ConvertRawDataToJson(rawData, sanitization));
        }

        /// <summary>
        /// Parses first, so the new response carries the status and messages of the parse along
        /// with Data and the freshly parsed token.
        /// </summary>
        public JsonResponse JsonResponseFromRawResponse(JsonSanitization sanitization)
        {
            var json = ConvertRawDataToJson(sanitization);
            return new JsonResponse(this)
            {
                Json = json
            };
        }

        public Task<JsonResponse> JsonResponseFromRawResponseAsync(JsonSanitization sanitization)
        {
            return Task.FromResult(JsonResponseFromRawResponse(sanitization));
        }

        /// <summary>
        /// Falls back to unseparated hex, such as "0A1B", if UTF-8 decoding throws.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return HasData ? Encoding.UTF8.GetString(Data) : string.Empty;
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString();
                // well that didn't work, give it one more crack then fail to the Bytes->Hex conversion
                return HasData ? BitConverter.ToString(Data).Replace("-", "") : string.Empty;
            }
        }

        private bool _isDisposed = false;
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Nothing to dispose that also implements IDisposable at this point
                    Data = null;
                }

                _isDisposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
