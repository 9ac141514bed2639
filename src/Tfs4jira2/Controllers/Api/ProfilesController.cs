/*
 * Exposes Web API endpoints under api/profiles for viewing and editing how item links are mapped
 * between Jira and TFS for one synchronization profile. The read and add endpoints resolve the
 * profile through GetSyncProfile, which turns an unknown GUID into a 404. Each endpoint then
 * delegates to ItemsLinkingConfigurationService and records an analytics event for the action.
 */
using log4net;
using Unity;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Models;
using synchronizer.Models.Tfs;
using synchronizer.Services;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Configuration;
using synchronizer.Tfs4jira2.Configuration.Services;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Models;
using static synchronizer.Tfs4jira2.Synchronization.Sources.JiraSource;
using static synchronizer.Tfs4jira2.Synchronization.Sources.TfsSource;
using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
	[RoutePrefix("api/profiles")]
	public class ProfilesController : ApiController
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ProfilesController));

		public ISyncProfileService SyncProfileService { get; set; }
		public ItemsLinkingConfigurationService ItemsLinkingConfigurationService { get; set; }

		/// <summary>
		/// Filled by Unity property injection after construction, unlike the two services the
		/// constructor takes.
		/// </summary>
		[Dependency]
		public IProfileConfigurationAnalyticsService ProfileConfigurationAnalyticsService { get; set; }

		public ProfilesController(ISyncProfileService syncProfileService, ItemsLinkingConfigurationService itemsLinkingConfigurationService)
		{
			SyncProfileService = syncProfileService;
			ItemsLinkingConfigurationService = itemsLinkingConfigurationService;
		}

		[HttpGet]
		[Route("{profileGuid}/mappings/links")]
		public ItemsLinkingConfiguration GetItemsLinkingConfiguration(Guid profileGuid)
		{
			var profile = GetSyncProfile(profileGuid);
			var itemsLinkingConfiguration = ItemsLinkingConfigurationService.GetItemsLinkingConfiguration(profile);
			return itemsLinkingConfiguration;
		}

		[HttpPost]
		[Route("{profileGuid}/mappings/links/values")]
		public ItemsLinkTypesMapping AddItemsLinkingConfigurationTypesMapping(Guid profileGuid,
			[FromBody] ItemsLinkTypesMapping newItemsLinkTypesMapping)
		{
			var profile = GetSyncProfile(profileGuid);
			var itemsLinkTypesMapping = ItemsLinkingConfigurationService.AddLinksTypeMapping(profile, newItemsLinkTypesMapping);
			// Recorded only after the mapping is added; if the service throws, no event is sent.
			ProfileConfigurationAnalyticsService.LinksMapped();
			return itemsLinkTypesMapping;
		}

		[HttpDelete]
		[Route("{profileGuid}/mappings/links/values/{typesMappingId}")]
		public void RemoveItemsLinkingConfigurationTypesMapping(Guid profileGuid, int typesMappingId)
		{
			ItemsLinkingConfigurationService.DeleteLinksTypeMapping(typesMappingId);
			// The event is sent only after DeleteLinksTypeMapping returns without throwing.
			ProfileConfigurationAnalyticsService.LinksUnmapped();
		}
		
		[HttpGet]
		[Route("{profileGuid}/mappings/links/availableValues")]
		public object GetAvailableValues(Guid profileGuid, CancellationToken cancellationToken)
		{
			var syncProfile = GetSyncProfile(profileGuid);
			// The entity is wrapped once, and the same SynchronizationProfile feeds both the
			// service call and the HierarchyConfiguration in the response.
			var synchronizationProfile = new SynchronizationProfile(syncProfile);

			var availableValues = ItemsLinkingConfigurationService.GetAvailableValues(synchronizationProfile, cancellationToken);
			ProfileConfigurationAnalyticsService.LinksViewed();
			// The anonymous object's property names become the response body: Item1 of the
			// service's pair becomes jiraLinkTypes and Item2 becomes tfsItemsLinkTypes.
			return new
			{
				project = new HierarchyConfiguration(synchronizationProfile),
				jiraLinkTypes = availableValues.Item1,
				tfsItemsLinkTypes = availableValues.Item2
			};
		}

		private SyncProfile GetSyncProfile(Guid profileGuid)
		{
			var syncProfile = SyncProfileService.Get(profileGuid);

			if (syncProfile == null)
			{
				// The ConfigurationHttpException is built with the NotFound status and a message
				// naming the GUID that was not found.
				throw new ConfigurationHttpException(HttpStatusCode.NotFound, string.Format("Synchronization profile with guid {0} not found", profileGuid));
			}

			return syncProfile;
		}
	}
}
