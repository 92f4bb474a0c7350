/*
 * Defines a data-contract reply that carries a response code, a message, an optional JSON payload
 * and parse errors.
 */
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.Serialization;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.Services
{
    [DataContract(Namespace = "www.soundmeter.example/2018/07")]
    public class ServiceReply
    {
        [DataMember]
        public ServiceResponse Response { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public JObject Json { get; set; }
        [DataMember]
        public ParseError ParseErrors { get; set; }
        /// <summary>
        /// The default reply is Success with an empty message and null Json. No constructor sets
        /// ParseErrors, so it stays null unless assigned.
        /// </summary>
        public ServiceReply()
            : this(ServiceResponse.Success, string.Empty, null)
        { }
        public ServiceReply(ServiceResponse reason, string msg)
            : this(reason, msg, null)
        { }
        public ServiceReply(ServiceResponse reason, string msg, JObject json)
        {
            Response = reason;
            Message = msg;
            Json = json;
        }
    }
}
