/*
 * Carries one routed request to its handler: parsed query pairs, the raw post body and the
 * caller's headers, read-only outside the class.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ClinicalSystemWrapper
{
    public class AdapterRequest
    {
        public KeyValuePair<string, string>[] Parameters { get; private set; }
        public string AdditionalData { get; private set; }
        public NameValueCollection Headers { get; private set; }

        public AdapterRequest(KeyValuePair<string, string>[] parameters, string additionalData, NameValueCollection headers)
        {
            Parameters = parameters;
            AdditionalData = additionalData;
            Headers = headers;
        }
    }
}
