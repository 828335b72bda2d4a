/*
 * Holds shared pieces for the DraroTec server side: capability names as fixed strings, an HTTP
 * request body that serializes any object to JSON with Newtonsoft.Json and sends it as UTF-8
 * "application/json", and an attribute for properties that stores the value given to its
 * constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using CytaTro.Utils;

namespace CytaTro.Server.DraroTec
{
    public static class Capabilities
    {
        public static readonly string DocumentAcl = "DocumentAcl";
        public static readonly string DocumentStore = "DocumentStore";
        public static readonly string Messaging = "Messaging";
        public static readonly string SecureGateway = "SecureGateway";
    }

    public class JsonContent : StringContent
    {
        public JsonContent(object data)
            : base(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
        {
        }

        /// <summary>
        /// The given settings control serialization, for example naming or null handling, while the
        /// encoding and content type stay the same.
        /// </summary>
        public JsonContent(object data, JsonSerializerSettings options)
            : base(JsonConvert.SerializeObject(data, options), Encoding.UTF8, "application/json")
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OverwriteValueAttribute : Attribute
    {
        public OverwriteValueAttribute(Object value)
        {
            this.Value = value;
        }
        public object Value { get; set; }
    }
}
