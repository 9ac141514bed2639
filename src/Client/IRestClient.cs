/*
 * Contract for REST calls by HTTP verb; each call returns the response as a JSON reader and takes
 * optional authentication.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace synchronizer.Client
{
    public interface IRestClient
    {
        JsonReader Get(string url, IAuthentication authentication = null);
        /// <summary>
        /// Overload that also passes query parameters with the GET request.
        /// </summary>
        JsonReader Get(string url, Dictionary<string, object> queryParams, IAuthentication authentication = null);
        JsonReader Post(string url, object requestData = null, IAuthentication authentication = null);
        JsonReader Put(string url, object requestData = null, IAuthentication authentication = null);
        JsonReader Delete(string url, object requestData = null, IAuthentication authentication = null);
    }
}
