/*
 * Performs authenticated HTTP calls through RestClient and turns the response body into a JSON
 * tree, raw text or a typed object. Every public method builds Basic credentials from the user and
 * password it receives and states which status codes count as success, with single-code overloads
 * wrapping the code in a list before the shared request path. Response streams are closed by
 * disposing the StreamReader that wraps them.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using synchronizer.Client;
using System.Collections.Generic;
using System.IO;
using System.Net;
using static synchronizer.Client.RestClient;

namespace synchronizer.Services
{
    public class JsonService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JsonService));
        /// <summary>
        /// Accepts only 200 OK as a successful response.
        /// </summary>
        public static JContainer GetJson(string url, string user, string password)
        {
            return JsonOp(HttpMethod.GET, url, null, HttpStatusCode.OK, user, password);
        }
        
        /// <summary>
        /// The caller names the success code, for example 204 for endpoints that return no body;
        /// the list overload allows several.
        /// </summary>
        public static JContainer PostJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(HttpMethod.POST, url, json, expectedCode, user, password);
        }

        public static JContainer PostJson(string url, string user, string password, object json, List<HttpStatusCode> expectedCodes)
        {
            return JsonOp(HttpMethod.POST, url, json, expectedCodes, user, password);
        }
        
        public static JContainer PutJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(HttpMethod.PUT, url, json, expectedCode, user, password);
        }

        public static JContainer PutJson(string url, string user, string password, object json, List<HttpStatusCode> expectedCodes)
        {
            return JsonOp(HttpMethod.PUT, url, json, expectedCodes, user, password);
        }

        public static JContainer DeleteJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonOp(HttpMethod.DELETE, url, json, expectedCode, user, password);
        }

        /// <summary>
        /// Wraps the single accepted status code in a list for the shared overload.
        /// </summary>
        static JContainer JsonOp(HttpMethod operation, string url, object json, HttpStatusCode expectedCode, string user, string password)
        {
            List<HttpStatusCode> expectedCodes = new List<HttpStatusCode>();
            expectedCodes.Add(expectedCode);
            return JsonOp(operation, url, json, expectedCodes, user, password);
        }

        /// <summary>
        /// Reads the body with DateParseHandling.None so date-like strings stay plain strings
        /// instead of becoming DateTime values; the cast with as yields null when the top-level
        /// JSON value is not an object or array.
        /// </summary>
        static JContainer JsonOp(HttpMethod operation, string url, object json, List<HttpStatusCode> expectedCodes, string user, string password)
        {
            Stream stream = RestClient.Request(operation, url, json, expectedCodes, 
                BasicAuth.Create(user, password));
            
            JsonSerializer serializer = new JsonSerializer() { DateParseHandling = DateParseHandling.None };
            using (StreamReader streamReader = new StreamReader(stream))
            {
                using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                {
                    return serializer.Deserialize(jsonTextReader) as JContainer;
                }
            }
        }

        public static string GetString(string url, string user, string password)
        {
            return StringOp(HttpMethod.GET, url, null, HttpStatusCode.OK, user, password);
        }

        /// <summary>
        /// Returns the whole response body as text without parsing it.
        /// </summary>
        static string StringOp(HttpMethod operation, string url, object json, HttpStatusCode expectedCode, string user, string password)
        {
            List<HttpStatusCode> expectedCodes = new List<HttpStatusCode>();
            expectedCodes.Add(expectedCode);

            using (StreamReader streamReader = new StreamReader(RestClient.Request(operation, url, json, expectedCodes, 
                                                                BasicAuth.Create(user, password))))
            {
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Deserializes the body straight into T using a camel-case contract resolver, without
        /// building an intermediate JSON tree.
        /// </summary>
        public static T GetObject<T>(string url, string user, string password)
        {
            using (StreamReader streamReader = new StreamReader(StreamOp(HttpMethod.GET, url, null,
                HttpStatusCode.OK, BasicAuth.Create(user, password))))
            {
                using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                {
                    JsonSerializer serializer = new JsonSerializer()
                        { ContractResolver = new CamelCasePropertyNamesContractResolver() };
                    return serializer.Deserialize<T>(jsonTextReader);
                }
            }
        }

        /// <summary>
        /// Fills the properties of an existing instance from the body instead of creating a new
        /// one; JSON members with no matching property are ignored under the serializer's default
        /// settings.
        /// </summary>
        public static void PopulateObject<T>(T obj, string url, string user, string password)
        {
            using (StreamReader streamReader = new StreamReader(StreamOp(HttpMethod.GET, url, null,
                HttpStatusCode.OK, BasicAuth.Create(user, password))))
            {
                using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                {
                    JsonSerializer serializer = new JsonSerializer()
                        {ContractResolver = new CamelCasePropertyNamesContractResolver()};
                    serializer.Populate(jsonTextReader, obj);
                }
            }
        }

        /// <summary>
        /// Returns the open response stream; the caller owns it and closes it through the
        /// StreamReader it wraps it in.
        /// </summary>
        static Stream StreamOp(HttpMethod operation, string url, object json, HttpStatusCode expectedCode, 
            IAuthentication authentication)
        {
            List<HttpStatusCode> expectedCodes = new List<HttpStatusCode>();
            expectedCodes.Add(expectedCode);

            return RestClient.Request(operation, url, json, expectedCodes, authentication);
        }
    }
}
