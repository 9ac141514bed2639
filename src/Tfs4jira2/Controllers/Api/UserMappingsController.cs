/*
 * Serves a profile's user mappings between Jira and TFS: listing the stored pairs alongside the
 * users each side offers, adding and deleting pairs, and reading or changing the default users.
 * Profile-scoped actions first load the profile and assert it has a user-mapping configuration,
 * whose id keys the repository calls. A Jira user is identified by account id when the profile has
 * OnDemandJira set and by username otherwise, and every read and write here follows that switch. A
 * TFS user is identified by its display name, which serves as both key and label. Defaults with no
 * stored value come back as the special "-error-" key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Http;
using synchronizer.Connectors.Tfs;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Services;
using Microsoft.VisualStudio.Services.Common;
using synchronizer.Models;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/{profileGuid}/mappings/users")]
    public class UserMappingsController : ApiController
    {
        private const string EMPTY_VALUE_LABEL = "Empty value";
        private const string RAISE_ERROR_LABEL = "Raise error";

        private readonly ISyncProfileService syncProfileService;
        private readonly UserMappingsConfigurationRepository userMapConfigurationRepository;
        private readonly UserMappingRepository userMapRepository;
        private readonly JiraUsersProvider jiraUsersProvider;
        /// <summary>
        /// Read-only pseudo-users that a default can be set to instead of a real user, held as
        /// key-label pairs: "-error-" labelled Raise error and "-empty-" labelled Empty value.
        /// Returned with the defaults and used to label a default whose key matches.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> specialValues;

        public UserMappingsController(ISyncProfileService syncProfileService, UserMappingsConfigurationRepository userMapConfigurationRepository,
            UserMappingRepository userMapRepository, JiraUsersProvider jiraUsersProvider)
        {
            this.syncProfileService = syncProfileService;
            this.userMapConfigurationRepository = userMapConfigurationRepository;
            this.userMapRepository = userMapRepository;
            this.jiraUsersProvider = jiraUsersProvider;
            var specialValues = new List<KeyValuePair<string, string>>();
            specialValues.Add("-error-", RAISE_ERROR_LABEL);
            specialValues.Add("-empty-", EMPTY_VALUE_LABEL);
            this.specialValues = new ReadOnlyCollection<KeyValuePair<string, string>>(specialValues);
        }

        [HttpGet, Route]
        public object GetUserMappings(Guid profileGuid, CancellationToken cancellationToken)
        {
           var profile = syncProfileService.Get(profileGuid);

           // Throws 400 for an unknown guid or for a profile without a user-mapping configuration;
           // every profile-scoped action calls it before touching the repositories.
           AssertProfileAndUserConfigurationExists(profile, profileGuid);

           return ListUserMappings(profile, cancellationToken);
        }

        [HttpPost, Route]
        public UserMappingResponse AddUserMapping(Guid profileGuid, UserMappingRequest parameters)
        {
            var profile = syncProfileService.Get(profileGuid);

            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var userMapping = CreateUserMappingOnRequest(parameters, profile);

            // The assertion above guarantees that UserMappingsConfigurationId has a value, so the
            // conversion yields the real id.
            var savedUserMapping = userMapRepository.Save(Convert.ToInt32(profile.UserMappingsConfigurationId), userMapping);
            
            return new UserMappingResponse()
            {
                Id = savedUserMapping.Id,
                JiraUserKey = profile.OnDemandJira ? savedUserMapping.JiraAccountId : savedUserMapping.JiraUsername,
                JiraUserValue = savedUserMapping.JiraDisplayName,
                TfsUserKey = savedUserMapping.TfsUserDisplayName,
                TfsUserValue = savedUserMapping.TfsUserDisplayName
            };
        }

        [HttpDelete, Route("{userMappingId}")]
        public bool DeleteMapping(int userMappingId)
        {
            // Deletes by mapping id alone; the profileGuid from the route prefix is not read.
            return userMapRepository.Delete(userMappingId);
        }

        [HttpGet, Route("defaults")]
        public object GetDefaultValues(Guid profileGuid)
        {
            var profile = syncProfileService.Get(profileGuid);

            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var userMappingConfiguration = userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));
            return new {
                defaults = CreateDefaultValuesResponse(profile, userMappingConfiguration),
                specialValues
            };
        }

        [HttpPut, Route("defaults")]
        public void UpdateUserMappingConfigurationDefaults(Guid profileGuid, UserMappingRequest parameters)
        {
            var profile = syncProfileService.Get(profileGuid);

            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var userMappingConfiguration = userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));

            // Both Jira identity fields are written, so only the one matching the profile's mode
            // holds a value. For example, with OnDemandJira the key goes to DefaultJiraAccountId
            // and DefaultJiraUsername is cleared. Sending "-error-" or "-empty-" as a key stores
            // that special key.
            userMappingConfiguration.DefaultTfsUserDisplayName = parameters.TfsUserKey;
            userMappingConfiguration.DefaultJiraDisplayName = parameters.JiraUserValue;
            if (profile.OnDemandJira)
            {
                userMappingConfiguration.DefaultJiraAccountId = parameters.JiraUserKey;
                userMappingConfiguration.DefaultJiraUsername = string.Empty;
            }
            else
            {
                userMappingConfiguration.DefaultJiraUsername = parameters.JiraUserKey;
                userMappingConfiguration.DefaultJiraAccountId = string.Empty;
            }

            userMapConfigurationRepository.Save(userMappingConfiguration);
        }

        private UserMapping CreateUserMappingOnRequest(UserMappingRequest parameters, SyncProfile profile)
        {
            // The new entity gets the profile's configuration and sets only the Jira identity
            // field that matches OnDemandJira, leaving the other unset.
            var newItem = new UserMapping()
            {
                UserMappingsConfiguration = profile.UserMappingsConfiguration,
                TfsUserDisplayName = parameters.TfsUserKey,
                JiraDisplayName = parameters.JiraUserValue,
            };
            if (profile.OnDemandJira)
            {
                newItem.JiraAccountId = parameters.JiraUserKey;
            }
            else
            {
                newItem.JiraUsername = parameters.JiraUserKey;
            }
            return newItem;
        }


        /// <summary>
        /// Gathers three lists for one response: the stored pairs, the users TFS allows for
        /// System.AssignedTo and the users Jira offers for the profile; the TFS lookup takes the
        /// request's cancellation token.
        /// </summary>
        private object ListUserMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            IList<UserMappingResponse> userMappings = FindAndProvideAllStoredUserMappings(profile);
            var availableTfsUsers = FindAllAvailableTfsUsers(profile, cancellationToken);
            var availableJiraUsers = FindAllAvailableJiraUsers(profile);

            return new
            {
                userMappings,
                availableJiraUsers,
                availableTfsUsers
            };
        }

        private IList<UserMappingResponse> FindAndProvideAllStoredUserMappings(SyncProfile profile)
        {
            IList<UserMappingResponse> userMappingResponses = new List<UserMappingResponse>();
            
            foreach (var userMappingEntity in userMapRepository.GetAll(Convert.ToInt32(profile.UserMappingsConfigurationId)))
            {
                userMappingResponses.Add(new UserMappingResponse()
                {
                    Id = userMappingEntity.Id,
                    JiraUserKey = profile.OnDemandJira ? userMappingEntity.JiraAccountId : userMappingEntity.JiraUsername,
                    JiraUserValue = userMappingEntity.JiraDisplayName,
                    TfsUserKey = userMappingEntity.TfsUserDisplayName,
                    TfsUserValue = userMappingEntity.TfsUserDisplayName
                });
            }

            return userMappingResponses;
        }

        private List<KeyValuePair<string, string>> FindAllAvailableTfsUsers(SyncProfile profile, CancellationToken cancellationToken)
        {
            // TFS users are taken from the allowed values of the System.AssignedTo field metadata,
            // queried through a field mapping built here that names only that field.
            var tfsFieldMeta = TfsFieldMetaSourceFactory
                .GetFieldMetaSource(new SynchronizationProfile(profile))
                .GetFieldMetadata(new FieldMapping() { TfsField = "System.AssignedTo"}, cancellationToken);


            List<KeyValuePair<string, string>> availableTfsUsers = new List<KeyValuePair<string, string>>();
            // Each allowed value becomes both key and label; ToDictionary throws ArgumentException
            // if two allowed values share the same Value.
            availableTfsUsers.AddRange(tfsFieldMeta.AllowedValues.ToDictionary(k => k.Value, v => v.Value));
            return availableTfsUsers;
        }

        private List<KeyValuePair<string, string>> FindAllAvailableJiraUsers(SyncProfile profile)
        {
            return jiraUsersProvider
                .GetUsersForProfile(new SynchronizationProfile(profile))
                .Select(jiraUserInfo => new KeyValuePair<string, string>(
                    profile.OnDemandJira ? jiraUserInfo.AccountId.ValueUnsafe() : jiraUserInfo.UserName.ValueUnsafe()
                    , jiraUserInfo.DisplayName.ValueUnsafe())).ToList();
        }

        private UserMappingResponse CreateDefaultValuesResponse(SyncProfile profile, UserMappingsConfiguration userMappingsConfiguration)
        {
            // Keys fall back to "-error-" when nothing is stored, so an empty configuration reads
            // as Raise error on both sides.
            string jiraKey = TakeDefaultJiraUserKey(profile, userMappingsConfiguration);
            string tfsKey = TakeDefaultTfsUserKey(userMappingsConfiguration);

            var response = new UserMappingResponse()
            {
                JiraUserKey = jiraKey
            };

            // Find gives an Option; with no matching special key, Value() yields a default pair
            // whose Value is null, so the stored display name is used. Example: key "-empty-"
            // gives Empty value, while key "acc-1" gives DefaultJiraDisplayName.
            var knownValue = specialValues.Find(sv => sv.Key.Equals(jiraKey)).Value().Value;
            response.JiraUserValue = (knownValue == null) ? userMappingsConfiguration.DefaultJiraDisplayName : knownValue;
            response.TfsUserKey = tfsKey;
            knownValue = specialValues.Find(sv => sv.Key.Equals(tfsKey)).Value().Value;
            response.TfsUserValue = (knownValue == null) ? userMappingsConfiguration.DefaultTfsUserDisplayName : knownValue;

            return response;
        }

        private string TakeDefaultTfsUserKey(UserMappingsConfiguration userMappingConfiguration)
        {
            var defaultTfsValue = userMappingConfiguration.DefaultTfsUserDisplayName;
            // Null and empty both count as unset; for example, a DefaultTfsUserDisplayName of ""
            // becomes "-error-".
            if (string.IsNullOrEmpty(defaultTfsValue))
            {
                defaultTfsValue = "-error-";
            }

            return defaultTfsValue;
        }

        private string TakeDefaultJiraUserKey(SyncProfile profile, UserMappingsConfiguration userMappingConfiguration)
        {
            // Reads the account id for OnDemandJira profiles and the username otherwise, matching
            // what UpdateUserMappingConfigurationDefaults writes.
            var defaultJiraValue = profile.OnDemandJira ? userMappingConfiguration.DefaultJiraAccountId : userMappingConfiguration.DefaultJiraUsername;
            if (string.IsNullOrEmpty(defaultJiraValue))
            {
                defaultJiraValue = "-error-";
            }

            return defaultJiraValue;
        }

        private void AssertProfileAndUserConfigurationExists(SyncProfile syncProfile, Guid profileGuid)
        {
            // A missing profile is reported as 400, not 404.
            if (syncProfile == null)
            {
                throw new HttpException(HttpStatusCode.BadRequest,
                    string.Format("No profile for {0} GUID.", profileGuid));
            }

            // Checked separately because the repository calls convert this nullable id and need a
            // real configuration.
            if (!syncProfile.UserMappingsConfigurationId.HasValue)
            {
                throw new HttpException(HttpStatusCode.BadRequest,
                    string.Format("Profile {0} have no User Mapping Configuration.", syncProfile.Name));
            }
        }
    }

    /// <summary>
    /// Request body for adding a mapping and for updating the defaults; JiraUserKey holds either an
    /// account id or a username, depending on the profile.
    /// </summary>
    public class UserMappingRequest
    {
        public string JiraUserKey { get; set; }
        public string JiraUserValue { get; set; }
        public string TfsUserKey { get; set; }
        public string TfsUserValue { get; set; }
    }

    /// <summary>
    /// Returned for stored mappings and for the defaults; Id is left at 0 in the defaults response.
    /// </summary>
    public class UserMappingResponse
    {
        public int Id { get; set; }
        public string JiraUserKey { get; set; }
        public string JiraUserValue { get; set; }
        public string TfsUserKey { get; set; }
        public string TfsUserValue { get; set; }
    }
}
