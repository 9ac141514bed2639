/*
 * Shows and manages the synchronization errors recorded on a sync profile. Index builds a
 * SyncErrorModel either from the profile or from the failure message. Each JSON action looks up
 * the profile by the GUID in id and answers "No such profile" when it is absent. Otherwise it
 * pages through, deletes, or marks errors for forced synchronization through ISyncProfileService.
 * Listed errors are copied into a private representation that adds the forced-sync flag and links
 * to the issue and the work item. Every JSON action catches all exceptions and replies
 * Success=false with the exception's full text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Web.Mvc;
using synchronizer.Connectors;
using synchronizer.Connectors.Tfs;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
	public class SyncErrorController : BaseController
	{
		private readonly ISyncProfileService syncProfileService;
		private readonly ITfsService tfsService;

		public SyncErrorController(ISyncProfileService syncProfileService, ITfsService tfsService, IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
		{
			this.syncProfileService = syncProfileService;
			this.tfsService = tfsService;
		}

		[CustomAuthorize]
		public ActionResult Index(string id)
		{
			CustomAuthorize.SetViewBag(base.ViewBag, HttpContext);

			SyncErrorModel model;
			try
			{
				// Any exception here, including a null or non-GUID id, makes the view show the
				// message instead of a profile.
				model = new SyncErrorModel(syncProfileService.Get(new Guid(id)));
			}
			catch (Exception ex)
			{
				model = new SyncErrorModel(ex.Message);
			}

			return View(model);
		}

		/// <summary>
		/// Builds the link prefix that a work item id is appended to. It returns an empty string
		/// when the project collection or the team project cannot be resolved, so WorkItemUrl then
		/// holds only the id: prefix "" plus id 42 gives "42".
		/// </summary>
		private string GetTfsWorkItemUrlPrefix(SyncProfile syncProfile)
		{
			var synchronizationProfile = new SynchronizationProfile(syncProfile);
			var collectionSource = new TfsProjectCollectionSourceFactory().CreateProjectCollectionSource(synchronizationProfile.TfsCredentials);
			// The result is nullable; when it has a value, its Value part is the collection
			// segment used in the link.
			var kvProjectCollection = collectionSource.GetProjectCollection(syncProfile);
			if (!kvProjectCollection.HasValue)
				return string.Empty;
			
			// Getting project name because project id leads to redirect in UI.
			var connector = ConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile));
			var tfsTeamProject = connector.GetProjectsSource().GetProjectById(syncProfile.TfsProject);
			if (tfsTeamProject == null)
				return string.Empty;
			
			// For example, with collection value C and project name P the prefix is TfsUrl +
			// "/C/P/_workitems#_a=edit&id=", and the work item id is appended to it.
			return syncProfile.TfsUrl + "/" + kvProjectCollection.Value.Value + "/" + tfsTeamProject.Name + "/_workitems#_a=edit&id=";
		}

		[CustomAuthorize]
		public JsonResult GetSyncErrors(string id)
		{
			try
			{
				// A missing limit defaults to "-1" and a missing offset to "0". A non-numeric
				// value ends up as 0, because TryParse writes 0 on failure; for example, limit=abc
				// gives 0, not -1.
				int.TryParse(Request.Params["limit"] ?? "-1", out var limit);
				int.TryParse(Request.Params["offset"] ?? "0", out var offset);
				var syncProfile = syncProfileService.Get(new Guid(id));
				if (syncProfile == null)
					return Json(new {Success = false, ErrorMessage = "No such profile"}, JsonRequestBehavior.AllowGet);

				// Computed once per request and shared by every error row, rather than once per
				// error.
				string tfsUriPrefix = GetTfsWorkItemUrlPrefix(syncProfile);
				// Every returned error is wrapped in a representation. The forced-synchronization
				// flag is looked up separately for each error's issue key and work item id.
				var result = syncProfile.GetSynchronizationErrors(limit, offset).Select(
					error => new SynchronizationErrorRepresentation(error)
							{
								ForceSynchronization = syncProfileService.IsMarkedForForcedSynchronization(syncProfile, error.JiraIssueKey, error.TfsWorkItemId),
								IssueUrl = syncProfile.JiraUrl + "/browse/" + error.JiraIssueKey,
								WorkItemUrl = tfsUriPrefix + error.TfsWorkItemId
							});

				// TotalCount counts all errors on the profile regardless of limit and offset, so
				// the client can work out the number of pages.
				var totalCount = syncProfile.SynchronizationErrors.Count;
				return Json(new {Success = true, Data = result, TotalCount = totalCount}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception exception)
			{
				return Json(new {Success = false, ErrorMessage = exception.ToString()}, JsonRequestBehavior.AllowGet);
			}
		}

		[CustomAuthorize]
		public JsonResult DeleteSyncError(string id)
		{
			try
			{
				var syncProfile = syncProfileService.Get(new Guid(id));
				if (syncProfile == null)
					return Json(new {Success = false, ErrorMessage = "No such profile"}, JsonRequestBehavior.AllowGet);

				// issueKey and workItemId are passed through as raw request strings; matching them
				// against stored errors is left to the service.
				syncProfileService.RemoveSynchronizationError(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);
				return Json(new {Success = true}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception exception)
			{
				return Json(new {Success = false, ErrorMessage = exception.ToString()}, JsonRequestBehavior.AllowGet);
			}
		}
	
		[CustomAuthorize]
		public JsonResult DeleteAllSyncErrors(string id)
		{
			try
			{
				var syncProfile = syncProfileService.Get(new Guid(id));
				if (syncProfile == null)
					return Json(new {Success = false, ErrorMessage = "No such profile"}, JsonRequestBehavior.AllowGet);

				syncProfileService.RemoveSynchronizationErrors(syncProfile);
				return Json(new {Success = true}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception exception)
			{
				return Json(new {Success = false, ErrorMessage = exception.ToString()}, JsonRequestBehavior.AllowGet);
			}
		}

		[CustomAuthorize]
		public JsonResult MarkForForcedSynchronization(string id)
		{
			try
			{
				var syncProfile = syncProfileService.Get(new Guid(id));
				if (syncProfile == null)
					return Json(new {Success = false, ErrorMessage = "No such profile"}, JsonRequestBehavior.AllowGet);

				// Marks a single error, identified by its issueKey and workItemId request values,
				// for forced synchronization.
				syncProfileService.MarkForForcedSynchronization(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);
				return Json(new {Success = true}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception exception)
			{
				return Json(new {Success = false, ErrorMessage = exception.ToString()}, JsonRequestBehavior.AllowGet);
			}
		}
		
		[CustomAuthorize]
		public JsonResult MarkAllForForcedSynchronization(string id)
		{
			try
			{
				var syncProfile = syncProfileService.Get(new Guid(id));
				if (syncProfile == null)
					return Json(new {Success = false, ErrorMessage = "No such profile"}, JsonRequestBehavior.AllowGet);

				// Marks every error on the profile at once, so no issue key or work item id is
				// read from the request.
				syncProfileService.MarkAllForForcedSynchronization(syncProfile);
				return Json(new {Success = true}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception exception)
			{
				return Json(new {Success = false, ErrorMessage = exception.ToString()}, JsonRequestBehavior.AllowGet);
			}
		}

		/// <summary>
		/// [NotMapped] keeps this derived type out of the Entity Framework model, so it is never
		/// treated as an entity.
		/// </summary>
		[NotMapped]
		private class SynchronizationErrorRepresentation : SynchronizationError
		{
			public SynchronizationErrorRepresentation(){}
			
			/// <summary>
			/// Copies every stored field from source. Error details and summary go through their
			/// setter methods rather than direct property assignment.
			/// </summary>
			public SynchronizationErrorRepresentation(SynchronizationError source)
			{
				Id = source.Id;
				SetErrorDetails(source.ErrorDetails);
				SetErrorSummary(source.ErrorSummary);
				FieldMappingId = source.FieldMappingId;
				JiraIssueKey = source.JiraIssueKey;
				TfsWorkItemId = source.TfsWorkItemId;
				JiraField = source.JiraField;
				TfsField = source.TfsField;
				JiraType = source.JiraType;
				TfsType = source.TfsType;
				Timestamp = source.Timestamp;
				JiraIssueUpdateDate = source.JiraIssueUpdateDate;
				TfsWorkItemRevision = source.TfsWorkItemRevision;
			}
			
			/// <summary>
			/// These three values are not part of the stored error; GetSyncErrors fills them for
			/// each row before it is serialized.
			/// </summary>
			public bool ForceSynchronization { get; set; }
			public string IssueUrl { get; set; }
			public string WorkItemUrl { get; set; }
		}
	}
}
