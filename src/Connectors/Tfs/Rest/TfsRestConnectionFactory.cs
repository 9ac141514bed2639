/*
 * Builds VSS connections from stored credentials, using basic authentication with the configured
 * user and password against a collection URI derived from the configured server URL.
 */
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Helpers;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.DirectoryServices.AccountManagement;

namespace synchronizer.Connectors.Tfs.Rest
{
    public class TfsRestConnectionFactory
    {
        private const string DEV_AZURE_COM_DOMAIN_NAME = "dev.azure.com";
        private const string DEFAULT_COLLECTION_NAME = "DefaultCollection";

        public SafeVssConnection Create(TfsCredentials tfsCredentials)
        {
            // User and password are sent as basic credentials, the same way
            // TfsRestAuthorizedIdentitySource builds them.
            var vssCredentials = new VssBasicCredential(tfsCredentials.User, tfsCredentials.Password);
            return new SafeVssConnection(GetTfsDefaultCollectionUri(tfsCredentials.Url), vssCredentials);
        }

        /// <summary>
        /// Gets default collection uri. If this is Azure DevOps use a provided url.
        /// </summary>
        /// <param name="tfsUrl">The TFS URL.</param>
        public static Uri GetTfsDefaultCollectionUri(string tfsUrl)
        {
            // This is a substring test: any URL containing dev.azure.com is used as given, while
            // any other URL, such as server/tfs, becomes server/tfs/DefaultCollection after
            // TrimEndingSlash.
            if (tfsUrl.Contains(DEV_AZURE_COM_DOMAIN_NAME))
            {
                return new Uri(tfsUrl.TrimEndingSlash());
            }

            return new Uri($"{tfsUrl.TrimEndingSlash()}/{DEFAULT_COLLECTION_NAME}");
        }
    }
}
