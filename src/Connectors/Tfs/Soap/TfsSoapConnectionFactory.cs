/*
 * Opens an authenticated connection to a non-cloud TFS configuration server from the user,
 * password and domain in the credentials; each call creates a new server object.
 */
using System;
using System.Net;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.Services.Common;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Tfs4jira2.Exceptions;

namespace synchronizer.Connectors.Tfs.Soap
{
    public class TfsSoapConnectionFactory
    {
        public TfsConfigurationServer Create(TfsCredentials tfsCredentials)
        {
            return GetConfigurationServer(tfsCredentials);
        }

        private TfsConfigurationServer GetConfigurationServer(TfsCredentials tfsCredentials)
        {
            var cred = new WindowsCredential(new NetworkCredential(tfsCredentials.User, tfsCredentials.Password, tfsCredentials.Domain));
            var tfsConfigurationServer = new TfsConfigurationServer(new Uri(tfsCredentials.Url), new VssCredentials(cred));
            try
            {
                // Authenticating here makes a bad URL or bad credentials fail at creation rather
                // than on first use. The failure is wrapped in TfsConnectionException with the
                // original kept as the inner exception.
                tfsConfigurationServer.Authenticate();
            }
            catch (Exception e)
            {
                throw new TfsConnectionException($"Error while connecting to TFS server: {e.Message}", e);
            }

            return tfsConfigurationServer;
        }
    }
}
