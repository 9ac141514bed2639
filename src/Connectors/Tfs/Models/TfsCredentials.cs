/*
 * Immutable set of TFS connection settings: hosted flag, server URL, user, domain, password and
 * collection GUID, all fixed at construction.
 */
namespace synchronizer.Connectors.Tfs.Models
{
    public class TfsCredentials
    {
        public bool IsHostedTfs { get; }
        public string Url { get; }
        public string User { get; }
        public string Domain { get; }
        public string Password { get; }
        public string CollectionGuid { get; }

        /// <summary>
        /// Arguments are stored as given, and no value is checked here.
        /// </summary>
        public TfsCredentials(bool isHostedTfs, string url, string user, string domain, string password, string collectionGuid)
        {
            IsHostedTfs = isHostedTfs;
            Url = url;
            User = user;
            Domain = domain;
            Password = password;
            CollectionGuid = collectionGuid;
        }
    }
}
