/*
 * Performs JSON HTTP calls with HttpWebRequest and hands callers the response body as a Newtonsoft
 * JsonReader. Get, Post, Put and Delete each build the URL and delegate to Request. Request
 * applies optional authentication, serializes a body for non-GET methods and checks the status
 * code. It turns HTTP errors into exceptions whose messages come from the service's errorMessages
 * and errors JSON fields. The caller owns the returned reader and disposes it.
 */
using log4net;
using synchronizer.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace synchronizer.Client
{
    public class RestClient : IRestClient
    {
        public enum HttpMethod
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(RestClient));

        public JsonReader Get(string url, IAuthentication authentication = null)
        {
            return Get(url, null, authentication);
        }

        public JsonReader Get(string url, Dictionary<string, object> queryParams, IAuthentication authentication = null)
        {
            var responseStream = Request(HttpMethod.GET, BuildUrl(url, queryParams), null, null, authentication);
            // Disposing the returned JsonTextReader closes the StreamReader, and with it the
            // response stream.
            return new JsonTextReader(new StreamReader(responseStream));
        }

        public JsonReader Post(string url, object requestData = null, IAuthentication authentication = null)
        {
            var responseStream = Request(HttpMethod.POST, url, requestData, null, authentication);
            return new JsonTextReader(new StreamReader(responseStream));
        }

        public JsonReader Put(string url, object requestData = null, IAuthentication authentication = null)
        {
            // requestData is passed on and sent as the JSON body.
            var responseStream = Request(HttpMethod.PUT, url, requestData, null, authentication);
            return new JsonTextReader(new StreamReader(responseStream));
        }

        public JsonReader Delete(string url, object requestData = null, IAuthentication authentication = null)
        {
            var responseStream = Request(HttpMethod.DELETE, url, null, null, authentication);
            return new JsonTextReader(new StreamReader(responseStream));
        }

        /// <summary>
        /// With null or empty queryParams the base URL is returned unchanged. Otherwise each
        /// parameter is URL-encoded into the query, so b = "x y" becomes b=x+y. A null parameter
        /// value throws NullReferenceException from ToString.
        /// </summary>
        private static string BuildUrl(string baseUrl, Dictionary<string, object> queryParams)
        {
            if (queryParams != null && queryParams.Count > 0)
            {
                var query = HttpUtility.ParseQueryString(string.Empty);
                queryParams.ForEach(param => query.Add(param.Key, param.Value.ToString()));

                return $"{baseUrl}?{query}";
            }

            return baseUrl;
        }

        /// <summary>
        /// Any 2xx code counts as success: 204 passes and 304 fails.
        /// </summary>
        private static bool IsSuccessStatusCode(HttpWebResponse httpWebResponse)
        {
            var code = (int)httpWebResponse.StatusCode;
            return code >= 200 && code <= 299;
        }

        /// <summary>
        /// Builds a readable message from a JSON error body: "Error messages: …" and/or "Errors:
        /// …", joined by ". ". It returns an empty string when parsing fails, when the root is not
        /// a JSON container, or when neither field has values. The caller then falls back to the
        /// WebException status.
        /// </summary>
        private static string parseErrorJsonMessage(string jsonMessage)
        {
            Log.Debug(jsonMessage);
            var result = "";
            try
            {
                var deserialized = JsonConvert.DeserializeObject(jsonMessage) as JContainer;
                var messages = deserialized?["errorMessages"];
                var errors = deserialized?["errors"];
                if (messages != null && messages.HasValues)
                {
                    result = $"Error messages: {messages}";
                }
                if (errors != null && errors.HasValues)
                {
                    result += string.IsNullOrEmpty(result) ? "" : ". ";
                    result += $"Errors: {errors}";
                }
            }
            catch (Exception)
            {
                return "";
            }

            return result;
        }

        /// <summary>
        /// When expectedCodes is null, any 2xx reply is accepted; otherwise only the listed codes
        /// are.
        /// </summary>
        public static Stream Request(HttpMethod method, string url, object json,
            IEnumerable<HttpStatusCode> expectedCodes, IAuthentication authentication)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (authentication != null)
                {
                    authentication.SetAuthentication(request);
                }
                request.ContentType = "application/json";
                request.Method = method.ToString();

                // GET never carries a body. Other methods send one only when json is non-null,
                // serialized with the default JsonConvert settings.
                if (method != HttpMethod.GET && json != null)
                {
                    using (var requestStream = request.GetRequestStream())
                    {
                        var sw = new StreamWriter(requestStream);
                        var jsonedData = JsonConvert.SerializeObject(json);
                        sw.Write(jsonedData);
                        sw.Flush();
                        sw.Close();
                    }
                }

                // GetResponse throws WebException for 4xx and 5xx replies, so those are handled in
                // the catch block below rather than by this status check.
                var response = (HttpWebResponse)request.GetResponse();
                if ((expectedCodes == null && IsSuccessStatusCode(response)) || (expectedCodes != null && expectedCodes.Contains(response.StatusCode)))
                {
                    var dataStream = response.GetResponseStream();
                    return dataStream;
                }

                // Reached when a reply is not an accepted code yet raised no WebException, for
                // example a 2xx missing from expectedCodes. The plain Exception thrown next is not
                // caught below.
                Log.Debug("received " + response.StatusCode + " (" + response.StatusDescription + ")");
                throw new Exception($"Unexpected response code {response.StatusCode}, expected {string.Join(", ", expectedCodes)}");
            }
            catch (WebException ex)
            {
                Log.Debug("There was some problem with HTTP connection: ", ex);
                // No response means a connection-level failure such as a name lookup error or a
                // timeout; it is reported together with the URL.
                if (ex.Response == null)
                {
                    throw new Exception("Unable to connect to URL: " + url + ", " + ex.Message);
                }
                else
                {
                    var resp = ex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        var statusCode = resp.StatusCode;
                        // The error body is read whole so its JSON error fields can be surfaced.
                        // If they yield nothing, the WebExceptionStatus name is used instead, for
                        // example ProtocolError.
                        var reader = resp.GetResponseStream() != null ? new StreamReader(resp.GetResponseStream()).ReadToEnd() : "";
                        var errorMessage = parseErrorJsonMessage(reader);
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = ex.Status.ToString();
                        }
                        // 401, 403 and 404 map to dedicated exception types. Any other code is
                        // rethrown as a WebException that wraps the original.
                        switch (statusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                throw new HttpUnauthorizedException(errorMessage);
                            case HttpStatusCode.Forbidden:
                                throw new HttpForbiddenException(errorMessage);
                            case HttpStatusCode.NotFound:
                                throw new HttpNotFoundException(errorMessage);
                            default:
                                throw new WebException(errorMessage, ex);
                        }
                    }

                    // Responses that are not HTTP responses are rethrown unchanged, keeping their
                    // original stack.
                    throw;
                }
            }
        }
    }
}
