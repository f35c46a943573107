/*
 * Builds one record of an API call, stamping the UTC time and the process's Windows account name
 * when it is constructed. The caller fills the public fields afterwards, and the record renders
 * either as a comma-separated line or as a single-line camelCase JSON object, which is the form
 * the access logger writes.
 */
using System;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Common
{
    public class ApiAccessLogEntry
    {
        public string Timestamp { get; }
        public string EndPoint;
        public string Identity { get; }
        public string RequestId;
        public string FunctionName;
        public string Outcome;

        public ApiAccessLogEntry()
        {
            // The round-trip "O" format gives an ISO 8601 UTC timestamp with fractional seconds,
            // so entries sort by time as text.
            Timestamp = DateTime.UtcNow.ToString("O");
            Identity = CurrentIdentity();
        }

        public override string ToString()
        {
            // Null fields come out as empty columns between the commas.
            return $"{Timestamp},{EndPoint},{Identity},{RequestId},{FunctionName},{Outcome}";
        }

        public string ToJson()
        {
            var jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            // Both the getter-only properties and the public fields are serialized, with names in
            // camelCase.
            return JsonConvert.SerializeObject(this, Formatting.None, jsonSettings);
        }

        private static string CurrentIdentity()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is PlatformNotSupportedException)
            {
                // Where no Windows identity is available, either because the platform does not
                // support it or because access is denied, the entry records "anonymous" instead of
                // failing.
                return "anonymous";
            }
        }
    }
}
