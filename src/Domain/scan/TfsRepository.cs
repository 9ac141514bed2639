/*
 * Holds the persisted settings and scan progress of one TFS source repository, either TFVC or Git,
 * keyed by a Guid. The profile constructor fills defaults and resolves the collection through a
 * project collection source. UpdateWith copies editable settings from another instance, and
 * Validate throws on missing or out-of-range settings. Unmapped properties derive display text,
 * credentials, UTC timestamps and viewer URLs. The password is stored only in ciphered form, using
 * the Guid, so the Guid must be set before Password is assigned or read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.TeamFoundation.Build.Client;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Models.Export;
using synchronizer.Services;

namespace synchronizer.Domain.scan
{
    [ExportAs(typeof(ITfsRepositoryExport))]
    public class TfsRepository : ITfsRepositoryExport
    {
        public const string TFS_2010 = "2010";
        public const string TFS_2012 = "2012";

        /// <summary>
        /// Both scan timestamps start at the current time, and the collection defaults to
        /// "DefaultCollection".
        /// </summary>
        public TfsRepository()
        {
            OldestScannedItemUtc = DateTime.UtcNow;
            LatestScannedItemUtc = OldestScannedItemUtc;
            Collection = "DefaultCollection";
        }

        public TfsRepository(SyncProfile syncProfile, bool isGit, IProject tfsProject) : this()
        {
            // This must come before the Password assignment below, because CryptPassword passes
            // the Guid to the crypto service.
            Guid = System.Guid.NewGuid();

            Url = syncProfile.TfsUrl;
            UserName = syncProfile.TfsUser;
            Password = syncProfile.TfsPassword;
            Domain = syncProfile.TfsDomain;
            // The defaults are 30 scanned files per changeset, start revision 1, scan size 100 and
            // the "$/" root folder. The last scanned revision starts at the start revision.
            MaxScannedFiles = 30;

            StartRevision = 1;
            ScanSize = 100;
            HostedTfs = syncProfile.HostedTfs;
            LastScannedRevision = StartRevision;
            Folder = "$/";

            var synchronizationProfile = new SynchronizationProfile(syncProfile);
            var tfsProjectCollection = new TfsProjectCollectionSourceFactory()
                .CreateProjectCollectionSource(synchronizationProfile.TfsCredentials)
                .GetProjectCollection(syncProfile);
            // When the lookup returns no value, the "DefaultCollection" set by the parameterless
            // constructor is kept.
            Collection = tfsProjectCollection.HasValue ? tfsProjectCollection.Value.Value : Collection;
            LastScanUtc = DateTime.Now.AddMinutes(-1);
            GitRepo = isGit;
            IsCloneInProgress = false;
            // For Git, both the project name and the repository name are taken from
            // tfsProject.Name.
            if (isGit && tfsProject != null)
            {
                GitProject = tfsProject.Name;
                GitRepoName = tfsProject.Name;
            }
            Enabled = true;
        }

        /// <summary>
        /// Guid, Version, Enabled, IsCloneInProgress and LastScanUtc are not copied. Password goes
        /// through the properties, so it is decrypted with the other instance's Guid and
        /// re-encrypted with this one's.
        /// </summary>
        public void UpdateWith(TfsRepository repository)
        {
            Url = repository.Url;
            UserName = repository.UserName;
            Password = repository.Password;
            Domain = repository.Domain;
            Folder = repository.Folder;
            Collection = repository.Collection;
            TfsProject = repository.TfsProject;
            OldestScannedItemUtc = repository.OldestScannedItemUtc;
            LatestScannedItemUtc = repository.LatestScannedItemUtc;
            GitRepo = repository.GitRepo;
            GitRepoId = repository.GitRepoId;
            GitProject = repository.GitProject;
            GitRepoName = repository.GitRepoName;
            GitStartDate = repository.GitStartDate;
            StartRevision = repository.StartRevision;
            ScanSize = repository.ScanSize;
            MaxScannedFiles = repository.MaxScannedFiles;
            HostedTfs = repository.HostedTfs;

            // Scan progress only moves forward to a raised start. If the last scanned revision is
            // 50 and the new start is 80, it becomes 80. If it is 120 and the start is 80, it
            // stays 120.
            if (LastScannedRevision < StartRevision)
            {
                LastScannedRevision = StartRevision;
            }
        }

        /// <summary>
        /// The checks run in order and the first failure throws. Git repositories also need both a
        /// project and a repository name.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Url))
            {
                throw new Exception("TFS URL must not be empty.");
            }

            if (string.IsNullOrEmpty(UserName))
            {
                throw new Exception("User Name must not be empty.");
            }

            if (string.IsNullOrEmpty(Password))
            {
                throw new Exception("Password must not be empty.");
            }

            if (StartRevision < 1)
            {
                throw new Exception("Start revision must be greater than 0.");
            }

            if (ScanSize < 1)
            {
                throw new Exception("Scan size must be greater than 0.");
            }

            if (MaxScannedFiles < 1)
            {
                throw new Exception("Max scanned files must be greater than 0.");
            }

            if (GitRepo)
            {
                if (string.IsNullOrEmpty(GitProject) || string.IsNullOrEmpty(GitRepoName))
                {
                    throw new Exception("Project and repository must be selected.");
                }
            }
        }

        [Key]
        public Guid Guid { get; set; }

        [MaxLength(2000)]
        public string Url { get; set; }

        [MaxLength(256)]
        public string UserName { get; set; }

        [MaxLength(500)]
        public string Domain { get; set; }

        /// <summary>
        /// The legacy "Password" column is mapped to this property, while the live password is kept
        /// in CipheredPassword.
        /// </summary>
        [MaxLength(500)]
        [Column("Password")]
        public string ObsoletePassword { get; set; }

        [MaxLength(800)]
        public string CipheredPassword { get; set; }

        /// <summary>
        /// Not stored itself. Each read decrypts CipheredPassword and each write re-encrypts it,
        /// using a new CryptoService every time.
        /// </summary>
        [NotMapped]
        public virtual string Password
        {
            get => DecryptPassword(CipheredPassword);
            set => CipheredPassword = CryptPassword(value);
        }

        [MaxLength(500)]
        public string Collection { get; set; }

        [MaxLength(500)]
        public string TfsProject { get; set; }

        [MaxLength(260)]
        public string Folder { get; set; }

        [MaxLength(10)]
        public string Version { get; set; }

        public long StartRevision { get; set; }

        public long LastScannedRevision { get; set; }

        public long OldestScannedItemTimestamp { get; set; }

        public long LatestScannedItemTimestamp { get; set; }

        public long MaxRevision { get; set; }

        public DateTime LastScanUtc { get; set; }

        public int ScanSize { get; set; }

        public int MaxScannedFiles { get; set; }

        public bool HostedTfs { get; set; }

        public bool Enabled { get; set; }

        public bool GitRepo { get; set; }

        [MaxLength(40)]
        public string GitRepoId { get; set; }

        [MaxLength(200)]
        public string GitRepoName { get; set; }

        [MaxLength(500)]
        public string GitProject { get; set; }

        public DateTime? GitStartDate { get; set; }

        public bool IsCloneInProgress { get; set; }

        public virtual List<TfsChangeSet> ChangeSets { get; set; }
        
        public virtual List<GitCommitIndexItem> GitCommitIndexItems { get; set; }

        public virtual JiraCheckinsScanConfig JiraCheckinsScanConfig { get; set; }

        /// <summary>
        /// Stored as raw ticks without converting Kind. Reads rebuild a UTC DateTime and pass it
        /// through CeilToSqlMinimum.
        /// </summary>
        [NotMapped]
        public DateTime OldestScannedItemUtc
        {
            get => new DateTime(OldestScannedItemTimestamp, DateTimeKind.Utc).CeilToSqlMinimum();
            set => OldestScannedItemTimestamp = value.Ticks;
        }

        [NotMapped]
        public DateTime LatestScannedItemUtc
        {
            get => new DateTime(LatestScannedItemTimestamp, DateTimeKind.Utc).CeilToSqlMinimum();
            set => LatestScannedItemTimestamp = value.Ticks;
        }

        [NotMapped]
        public string DisplayName
        {
            get
            {
                // Example: a TFVC folder "$/" gives "$/ on {Url}/{Collection}". A Git project P
                // with repository R gives "P/R on {Url}/{Collection}". With no repository name,
                // only the project is shown.
                var collectionPageUrl = string.IsNullOrEmpty(Collection) ? Url : Url + "/" + Collection;
                if (!GitRepo)
                {
                    if (!string.IsNullOrEmpty(Folder))
                    {
                        return $"{Folder} on {collectionPageUrl}";
                    }
                    else
                    {
                        return collectionPageUrl;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(GitRepoName))
                    {
                        return $"{GitProject} on {collectionPageUrl}";
                    }
                    else
                    {
                        return $"{GitProject}/{GitRepoName} on {collectionPageUrl}";
                    }
                }
            }
        }

        /// <summary>
        /// Hosted servers leave the collection out of Git URLs. Otherwise it becomes "/" plus the
        /// collection name.
        /// </summary>
        [NotMapped]
        public string GitRepoCollection => HostedTfs ? string.Empty : string.Format("/{0}", Collection);

        [NotMapped]
        public TfsCredentials TfsCredentials => new TfsCredentials(HostedTfs, Url, UserName, Domain, Password, Collection);

        public string GetViewerUrl()
        {
            // Git gives "{Url}{GitRepoCollection}/{project}/_git/{repo}", with Url not trimmed and
            // the repository falling back to the project name. TFS 2010 gives "{collection
            // URL}/web". Other versions give "{base}/_VersionControl" or
            // "{base}/{TfsProject}/_VersionControl", where a hosted base leaves out the
            // collection.
            string collectionUrl = $"{Url.TrimEndingSlash()}/{Collection}";

            if (GitRepo)
            {
                var repoName = string.IsNullOrEmpty(GitRepoName) ? GitProject : GitRepoName;
                
                return $"{Url}{GitRepoCollection}/{GitProject}/_git/{repoName}";
            }

            if (Version == TFS_2010)
            {
                return string.Concat(collectionUrl, "/web");
            }

            var baseUrl = HostedTfs ? Url.TrimEndingSlash() : collectionUrl;

            if (string.IsNullOrEmpty(TfsProject))
            {
                return string.Concat(baseUrl, "/_VersionControl");
            }
            else
            {
                return $"{baseUrl}/{TfsProject}/_VersionControl";
            }
        }

        /// <summary>
        /// V3 maps to "2010" and V4 to "2012". Any other version returns null, which then matches
        /// neither constant.
        /// </summary>
        public static string FromTfsBuildServerVersion(BuildServerVersion buildServerVersion)
        {
            switch (buildServerVersion)
            {
                case BuildServerVersion.V3:
                    return TFS_2010;
                case BuildServerVersion.V4:
                    return TFS_2012;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The repository Guid is passed to both decoding and encoding, so a ciphered password only
        /// decodes under the same Guid.
        /// </summary>
        private string DecryptPassword(string encryptedPassword)
        {
            ICryptoService cryptoService = new CryptoService();
            return cryptoService.DecodeSynchronizerPassword(encryptedPassword, Guid);
        }

        private string CryptPassword(string plainTextPassword)
        {
            ICryptoService cryptoService = new CryptoService();
            return cryptoService.EncodeSynchronizerPassword(plainTextPassword, Guid);
        }

        /// <summary>
        /// The password is never included in this text.
        /// </summary>
        public override string ToString()
        {
            if (GitRepo)
            {
                return $@"[TfsRepository=""{Guid}"",Url=""{Url}"",GitProject=""{GitProject}"",GitRepoName=""{GitRepoName}""]";
            }
            else
            {
                return $@"[TfsRepository=""{Guid}"",Url=""{Url}"",Folder=""{Folder}""]";
            }
        }
    }
}
