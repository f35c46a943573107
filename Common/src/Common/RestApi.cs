/*
 * Implements IRestApi over one RestClient set up with the Newtonsoft JSON serializer. Reset
 * changes the base URL only when it differs from the last one set, and new Uri throws on a null or
 * malformed value.
 */
using System;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace Common
{
    public class RestApi : IRestApi
    {
        private readonly IRestClient _client;
        private string _baseUrl;

        public RestApi()
        {
            _client = new RestClient();
            _client.UseNewtonsoftJson();
        }

        public void Reset(string baseUrl)
        {
            if (baseUrl == _baseUrl) return;
            _client.BaseUrl = new Uri(baseUrl);
            _baseUrl = baseUrl;
        }

        public IRestResponse<T> Execute<T>(IRestRequest request)
        {
            return _client.Execute<T>(request);
        }

        public IRestResponse Execute(IRestRequest request)
        {
            return _client.Execute(request);
        }
    }
}
