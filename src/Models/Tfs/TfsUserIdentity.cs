/*
 * Normalizes a user from one of three TFS or Azure DevOps identity types into a unique name, a
 * display name and an email. The values are read once in the constructor and are read-only
 * afterwards.
 */
using System;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.VisualStudio.Services.Graph.Client;
using Microsoft.VisualStudio.Services.Identity;

namespace synchronizer.Models.Tfs
{
    public class TfsUserIdentity
    {
        public string UniqueName { get; }
        public string DisplayName { get; }
        public string Email { get; }

        public TfsUserIdentity(TeamFoundationIdentity teamFoundationIdentity)
        {
            this.UniqueName = teamFoundationIdentity.UniqueName;
            this.DisplayName = teamFoundationIdentity.DisplayName;
            // The email comes from the Mail property and is null when that property is absent.
            Email = teamFoundationIdentity.GetProperty("Mail")?.ToString();
        }

        public TfsUserIdentity(GraphUser graphUser, bool isUniqueDisplayName = true)
        {
            if (graphUser == null)
            {
                throw new ArgumentNullException(nameof(graphUser));
            }
            UniqueName = graphUser.PrincipalName;
            // When display names are not unique, the principal name is appended, giving Name
            // <principal>.
            DisplayName = isUniqueDisplayName ?
                graphUser.DisplayName : $"{graphUser.DisplayName} <{graphUser.PrincipalName}>";
            Email = graphUser.MailAddress;
        }

        public TfsUserIdentity(Identity identity)
        {
            if (identity == null)
                throw new ArgumentNullException(nameof(identity));
            DisplayName = identity.DisplayName;
            // This source supplies ProviderDisplayName for both the email and the unique name.
            Email = identity.ProviderDisplayName;
            UniqueName = identity.ProviderDisplayName;
        }
    }
}
