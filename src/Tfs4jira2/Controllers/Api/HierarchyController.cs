/*
 * Reads and saves a synchronization profile's hierarchy settings: whether hierarchy sync is on,
 * which Jira link type it uses, whether epic links are used and whether the link is inverted. GET
 * builds the settings from the profile through the profile service. It also adds the Jira link
 * types on offer and two flags telling whether the epic issue type and the epic name field are
 * mapped. POST writes the submitted values straight onto the profile entity in a fresh database
 * context, then reports each changed setting to the analytics service. A missing profile yields a
 * 404 in both cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using LanguageExt;
using log4net;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Services;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Configuration.Services;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Models;
using static synchronizer.Tfs4jira2.Synchronization.Sources.JiraSource;
using static LanguageExt.Prelude;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/{profileGuid}/mappings/hierarchy")]
    public class HierarchyController : ApiController
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ItemsLinkingConfigurationService itemsLinkingConfigurationService;
        private readonly ProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;
        private static readonly ILog Log = LogManager.GetLogger(typeof (ProfilesController));

        public HierarchyController(ISyncProfileService syncProfileService, ItemsLinkingConfigurationService 
        itemsLinkingConfigurationService, ProfileConfigurationAnalyticsService analyticsService)
        {
            this.syncProfileService = syncProfileService;
            this.itemsLinkingConfigurationService = itemsLinkingConfigurationService;
            this.profileConfigurationAnalyticsService = analyticsService;
        }

        [HttpGet, Route]
        public object GetHierarchyConfiguration(Guid profileGuid)
        {
            // Throws a 404 ConfigurationHttpException before any Jira lookup when the guid is
            // unknown.
            var synchronizationProfile = GetSynchronizationProfile(profileGuid);
            var allJiraLinkTypeWithLabels = itemsLinkingConfigurationService.GetJiraAvailableValues(synchronizationProfile);
            var existedHierarchyConfiguration = new HierarchyConfiguration(synchronizationProfile); 

            return PrepareResponse(existedHierarchyConfiguration, synchronizationProfile, allJiraLinkTypeWithLabels);
        }

        [HttpPost, Route]
        public void SaveHierarchyConfiguration(Guid profileGuid,
            [FromBody] HierarchyConfiguration newHierarchyConfiguration)
        {
            // A body that fails to bind arrives as null and is rejected with 400 before the
            // database is opened.
            if (newHierarchyConfiguration == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.BadRequest, "Malformed input data");
            }

            using (var context = DbContextProvider.GetContext())
            {
                var profileEntity = context.Profiles.FirstOrDefault(p => p.Guid == profileGuid);

                if (profileEntity == null)
                {
                    throw new ConfigurationHttpException(HttpStatusCode.NotFound,
                        $"Synchronization profile with guid {profileGuid} not found");
                }

                // Taken before the entity's fields are assigned, so SendGoogleAnalytics can
                // compare the submitted settings with what was stored.
                var currentHierarchyConfiguration = new HierarchyConfiguration(new SynchronizationProfile(profileEntity));
                profileEntity.HierarchySyncIsOn = newHierarchyConfiguration.Enabled;
                // JiraLinkTitle is not stored; it is read only for the analytics event.
                profileEntity.HierarchyJiraLinkType = newHierarchyConfiguration.JiraLinkId;
                profileEntity.HierarchyUseEpicLinks = newHierarchyConfiguration.UseEpicLinks;
                profileEntity.HierarchyJiraLinkIsInverted = newHierarchyConfiguration.JiraLinkIsInverted;

                context.SaveChanges();

                // Runs only after SaveChanges returns, so a failed save reports nothing.
                SendGoogleAnalytics(currentHierarchyConfiguration, newHierarchyConfiguration);
            }
        }

        private void SendGoogleAnalytics(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
        {

            // The on/off switch is reported whenever it changes. The remaining checks run only
            // when the new state is enabled, so edits submitted with hierarchy off are not
            // reported.
            if (newHierarchyConfiguration.Enabled != currentHierarchyConfiguration.Enabled)
            {
                profileConfigurationAnalyticsService.HierarchyUsageSwitched(newHierarchyConfiguration.Enabled);
            }

            if (!newHierarchyConfiguration.Enabled)
            {
                return;
            }

            if (JiraLinkTitleChanged(currentHierarchyConfiguration, newHierarchyConfiguration))
            {
                profileConfigurationAnalyticsService.HierarchyJiraLinkSelected(newHierarchyConfiguration.JiraLinkTitle);
            }

            if (newHierarchyConfiguration.UseEpicLinks != currentHierarchyConfiguration.UseEpicLinks)
            {
                profileConfigurationAnalyticsService.HierarchyEpicLinksUsageSwitched(newHierarchyConfiguration.UseEpicLinks);
            }

            if (newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted)
            {
                profileConfigurationAnalyticsService.HierarchyJiraLinkIsInvertedSwitched(newHierarchyConfiguration.JiraLinkIsInverted);
            }
        }

        private bool JiraLinkTitleChanged(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
        {
            // A link counts as newly selected when either the id or the direction changes. For
            // example, the same link id with JiraLinkIsInverted going from false to true fires
            // both HierarchyJiraLinkSelected and HierarchyJiraLinkIsInvertedSwitched.
            return newHierarchyConfiguration.JiraLinkId != currentHierarchyConfiguration.JiraLinkId 
                || newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted;
        }

        private object PrepareResponse(HierarchyConfiguration hierarchyConfiguration, SynchronizationProfile synchronizationProfile, IList<JiraLinkTypeWithLabels> jiraLinkTypeWithLabels)
        {
            return new
            {
                hierarchyConfiguration,          // Hierarchy related settings for the profile
                IsEpicTypeMapped = IsEpicTypeMapped(synchronizationProfile), // Whether the field IssueType is mapped to a TFS field at the profile
                IsEpicNameMapped = IsEpicNameMapped(synchronizationProfile), // Whether the field EpicName is mapped to a TFS field at the profile
                allJiraLinkTypeWithLabels = jiraLinkTypeWithLabels        // All jira links types in format {id : title} (with adding (inward)/(outward) statuses)
            };
        }

        private bool IsEpicTypeMapped(SynchronizationProfile synchronizationProfile)
        {
            // True only when the issuetype mapping exists and one of its value mappings has a Jira
            // value equal to "Epic" (ordinal and case-sensitive); no issuetype mapping gives
            // false.
            return synchronizationProfile
                .GetFieldMappingForJiraName("issuetype")
                .Some(fieldMapping =>
                    fieldMapping.ValueMappings.Exists(valueMapping => valueMapping.JiraValue.Equals("Epic"))
                )
                .None(() => false);
        }

        private bool IsEpicNameMapped(SynchronizationProfile synchronizationProfile)
        {
            // Checks only that a mapping exists for the epic-name custom field, not what its
            // values are.
            return synchronizationProfile
                .GetFieldMappingForJiraCustomFieldName("com.pyxis.greenhopper.jira:gh-epic-label")
                .IsSome;
        }

        private SynchronizationProfile GetSynchronizationProfile(Guid profileGuid)
        {
            // Reads through the profile service, unlike SaveHierarchyConfiguration, which loads
            // the entity itself so it can change and save it.
            var syncProfile = syncProfileService.Get(profileGuid);
            if (syncProfile == null)
                throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");

            return new SynchronizationProfile(syncProfile);
        }
    }
}
