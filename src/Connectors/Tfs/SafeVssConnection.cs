/*
 * Wraps a VssConnection so that one Dispose call releases both the connection and every HTTP
 * client requested through GetClient.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace synchronizer.Connectors.Tfs
{
    public class SafeVssConnection : IDisposable
    {
        private readonly VssConnection connection;
        private readonly Queue<IDisposable> derivatives = new Queue<IDisposable>();

        public SafeVssConnection(Uri baseUrl, VssCredentials credentials)
        {
            connection = new VssConnection(baseUrl, credentials);
        }

        public Uri Uri => connection.Uri;
        
        public T GetClient<T>() where T : VssHttpClientBase
        {
            var client = connection.GetClient<T>();
            derivatives.Enqueue(client);
            return client;
        }

        public void Dispose()
        {
            // Clients are disposed in the order they were requested, and all of them before the
            // connection itself.
            while (derivatives.Count > 0)
            {
                derivatives.Dequeue().Dispose();
            }
            
            connection.Dispose();
        }
    }
}
