/*
 * Abstracts RestSharp request execution, typed or untyped; Reset switches to a new base URL.
 */
using RestSharp;

namespace Common
{
    public interface IRestApi
    {
        IRestResponse<T> Execute<T>(IRestRequest request);

        IRestResponse Execute(IRestRequest request);

        void Reset(string baseUrl);
    }
}
