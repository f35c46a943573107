/*
 * Base class for HTTP clients built on IRestApi. Subclasses call Get, Post, Patch and Delete with
 * relative paths, and each request gets the shared Headers and any non-empty query values. A
 * failure RestSharp captured on the response is rethrown. Any outcome other than a completed
 * request with status 200 throws InvalidOperationException, except that typed calls first let
 * IgnoreError turn the failure into default(T). If no IRestApi is supplied, a new RestApi is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RestSharp;

namespace Common
{
    public abstract class RestApiWrapper
    {
        protected readonly IRestApi Api;
        /// <summary>
        /// These are added as HTTP headers to every request sent through this wrapper.
        /// </summary>
        protected readonly Dictionary<string, string> Headers;

        protected RestApiWrapper(IRestApi restApi)
        {
            Api = restApi ?? new RestApi();
            Headers = new Dictionary<string, string>();
        }

        protected T Get<T>(string path, params KeyValuePair<string, string>[] query)
        {
            var request = new RestRequest(path);
            AddQuery(query, request);
            var response = Execute<T>(request);
            return CheckResponse(response);
        }

        protected string Get(string path, params KeyValuePair<string, string>[] query)
        {
            var request = new RestRequest(path);
            AddQuery(query, request);
            var response = Execute(request);
            CheckResponse(response);

            return response.Content;
        }

        protected T Post<T>(string path, object body, params KeyValuePair<string, string>[] query)
        {
            var request = new RestRequest(path) { Method = Method.POST };
            AddQuery(query, request);
            request.AddJsonBody(body);
            var response = Execute<T>(request);
            return CheckResponse(response);
        }

        protected void Patch(string path, object body)
        {
            var request = new RestRequest(path) { Method = Method.PATCH };
            request.AddJsonBody(body);
            var response = Execute(request);
            CheckResponse(response);
        }

        protected void Delete(string path)
        {
            var request = new RestRequest(path) { Method = Method.DELETE };
            var response = Execute(request);
            CheckResponse(response);
        }

        /// <summary>
        /// Query pairs with a null or empty value are skipped rather than sent.
        /// </summary>
        private static void AddQuery(ICollection<KeyValuePair<string, string>> query, IRestRequest request)
        {
            if (query.IsNullOrEmpty()) return;
            foreach (var queryParam in query.Where(QueryParamNotEmpty))
                request.AddQueryParameter(queryParam.Key, queryParam.Value);
        }

        private static bool QueryParamNotEmpty(KeyValuePair<string, string> keyValuePair)
        {
            return !string.IsNullOrEmpty(keyValuePair.Value);
        }

        private T CheckResponse<T>(IRestResponse<T> response, bool ignoreData = false)
        {
            // Only 200 counts as success, so 201 or 204 responses also reach the error path.
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return ignoreData ? default(T) : response.Data;

            if (IgnoreError(response.StatusCode, response.Content)) return default(T);
            throw new InvalidOperationException(string.Format("Unexpected HTTP response({0}) status: {1}, message {2}", response.ResponseStatus, response.StatusCode, response.Content));
        }

        /// <summary>
        /// Override to accept specific failures. It is consulted only by the typed Get and Post,
        /// not by Patch, Delete or the string Get.
        /// </summary>
        protected virtual bool IgnoreError(HttpStatusCode statusCode, string content)
        {
            return false;
        }

        /// <summary>
        /// Untyped responses have no IgnoreError hook and throw on anything but a completed 200.
        /// </summary>
        private static void CheckResponse(IRestResponse response)
        {
            if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                return;

            throw new InvalidOperationException(string.Format("Unexpected HTTP response({0}) status: {1}, message {2}", response.ResponseStatus, response.StatusCode, response.Content));
        }

        private IRestResponse<T> Execute<T>(IRestRequest request)
        {
            SetRequestHeaders(request);
            var response = Api.Execute<T>(request);
            // A captured failure is thrown here, before any status check.
            if (response.ErrorException != null)
                throw response.ErrorException;

            return response;
        }

        private IRestResponse Execute(IRestRequest request)
        {
            SetRequestHeaders(request);
            var response = Api.Execute(request);
            if (response.ErrorException != null)
                throw response.ErrorException;

            return response;
        }

        private void SetRequestHeaders(IRestRequest request)
        {
            if (Headers.IsNullOrEmpty()) return;

            foreach (var header in Headers)
                request.AddParameter(header.Key, header.Value, ParameterType.HttpHeader);
        }
    }
}
