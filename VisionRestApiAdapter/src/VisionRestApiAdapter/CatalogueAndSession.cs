/*
 * Data shapes for service discovery and session login, serialized with Newtonsoft.Json. Their
 * lower-case and snake_case property names match the JSON fields directly. A Catalogue lists the
 * available services, a SessionRequest is posted to log in, and the SessionResponse returns the
 * token used on later calls.
 */
using Newtonsoft.Json;

namespace VisionRestApiAdapter
{
    public class ApiService
    {
        public string id { get; set; }
        public string description { get; set; }
        public string version { get; set; }
        public string fqdn { get; set; }
        public string basePath { get; set; }
        /// <summary>
        /// The JSON key contains a hyphen, which is not legal in a C# identifier, so the mapping is
        /// declared explicitly.
        /// </summary>
        [JsonProperty("invocation-type")]
        public string invocationType { get; set; }
    }

    public class Catalogue
    {
        public ApiService[] services { get; set; }
    }

    public class SessionUser
    {
        public string username { get; set; }
        public string full_name { get; set; }
        public string third_party_user_id { get; set; }
    }

    public class SessionClient
    {
        public string device_id { get; set; }
        public string product_key { get; set; }
        public string product_version { get; set; }
    }

    public class SessionRequest
    {
        /// <summary>
        /// Fixes the auth type, user block and product version. Only the proxy user, secret,
        /// product key and device id vary between callers.
        /// </summary>
        public static SessionRequest Create(string proxyUser, string secret, string productKey, string deviceId) => new SessionRequest
        {
            auth_type = "third_party",
            proxy_user = proxyUser,
            secret = secret,
            user = new SessionUser
            {
                username = "XS",
                full_name = "Example Software",
                third_party_user_id = "1"
            },
            client = new SessionClient
            {
                device_id = deviceId,
                product_key = productKey,
                product_version = "1.0.0"
            }
        };

        public string auth_type { get; set; }
        public string proxy_user { get; set; }
        public string secret { get; set; }
        public SessionUser user { get; set; }
        public SessionClient client { get; set; }
    }

    public class SessionResponse
    {
        public string id { get; set; }
        public string token { get; set; }
    }
}
