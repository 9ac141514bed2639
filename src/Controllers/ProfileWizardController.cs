/*
 * Defines the wizard screens for a sync profile and the action that opens the wizard. Each screen
 * pairs a partial view path, a client-side id and the buttons to show. Steps lists the main
 * screens from FirstScreen to EndScreen, and SideSteps holds screens outside that list. Index
 * stamps the session with the current UTC time. It then starts a blank SyncProfile when no id is
 * given, loads an existing one by GUID, or sends a missing profile or a malformed id to the Error
 * view.
 */
using System;
using System.Web.Mvc;
using synchronizer.Domain.Entity;
using synchronizer.Security;
using synchronizer.Services;
using synchronizer.Models;
using Unity;

namespace synchronizer.Controllers
{
	public class WizardStep
	{
		/// <summary>
		/// Session key under which Index stores the UTC time the wizard was opened.
		/// </summary>
		public const string LastStepChangeKey = "laststepchange";

		public string PartialName { get; private set; }
		public string Id { get; private set; }
		public string Buttons { get; private set; }

		public WizardStep(string partialName, string id, ProfileScreenButtons buttons)
		{
			PartialName = partialName;
			Id = id;
			// Stores the enum's name rather than the enum itself; for example,
			// ProfileScreenButtons.NextBackTest is stored as "NextBackTest".
			Buttons = buttons.ToString();
		}

		/// <summary>
		/// Returning Id lets a step be written straight into markup or strings wherever its
		/// client-side id is expected.
		/// </summary>
		public override string ToString() => Id;

		public static readonly WizardStep FirstScreen = new WizardStep("MainSteps/_FirstScreen", "first-screen", ProfileScreenButtons.None);
		public static readonly WizardStep GeneralSettings = new WizardStep("MainSteps/_GeneralSettings", "general-settings", ProfileScreenButtons.OnlyNext);
		public static readonly WizardStep JiraConnectionUrl = new WizardStep("MainSteps/_JiraConnectionUrl", "jira-connection-url", ProfileScreenButtons.NextBack);
		public static readonly WizardStep JiraConnectionCredentials = new WizardStep("MainSteps/_JiraConnectionCredentials", "jira-connection-credentials", ProfileScreenButtons.NextBackTest);
		public static readonly WizardStep TfsConnectionUrl = new WizardStep("MainSteps/_TfsConnectionUrl", "tfs-connection-url", ProfileScreenButtons.NextBack);
		public static readonly WizardStep TfsConnectionCredentials = new WizardStep("MainSteps/_TfsConnectionCredentials", "tfs-connection-credentials", ProfileScreenButtons.NextBackTest);
		public static readonly WizardStep SynchronizationSettings = new WizardStep("MainSteps/_SynchronizationSettings", "synchronization-settings", ProfileScreenButtons.NextBack);
		public static readonly WizardStep CustomFields = new WizardStep("MainSteps/_CustomFields", "custom-fields", ProfileScreenButtons.NextBack);
		public static readonly WizardStep TypeMapping = new WizardStep("MainSteps/_TypeMapping", "type-mapping", ProfileScreenButtons.NextBack);
		public static readonly WizardStep StateMapping = new WizardStep("MainSteps/_StateMapping", "state-mapping", ProfileScreenButtons.NextBack);
		public static readonly WizardStep HierarchyMapping = new WizardStep("MainSteps/_HierarchyMapping", "hierarchy", ProfileScreenButtons.NextBack);
		public static readonly WizardStep LinkMapping = new WizardStep("MainSteps/_LinkMapping", "link-mapping", ProfileScreenButtons.NextBack);
		public static readonly WizardStep FieldMapping = new WizardStep("MainSteps/_FieldMapping", "field-mapping", ProfileScreenButtons.NextBack);
		public static readonly WizardStep UserMapping = new WizardStep("MainSteps/_UserMapping", "user-mapping", ProfileScreenButtons.NextBack);
		public static readonly WizardStep EndScreen = new WizardStep("MainSteps/_EndScreen", "end-screen", ProfileScreenButtons.None);

		/// <summary>
		/// Static field initializers run in text order, so this array must stay below the step
		/// fields it lists. If it were moved above them, it would be filled with nulls. The same
		/// holds for SideSteps and ValuesMapping.
		/// </summary>
		public static WizardStep[] Steps = 
			{
				FirstScreen, GeneralSettings, JiraConnectionUrl, JiraConnectionCredentials, TfsConnectionUrl,
				TfsConnectionCredentials, SynchronizationSettings, CustomFields,TypeMapping, StateMapping,
				HierarchyMapping, LinkMapping, FieldMapping, UserMapping, EndScreen
			};

		/// <summary>
		/// ValuesMapping is kept out of Steps and offers only a save button, so it is not part of
		/// the next/back sequence.
		/// </summary>
		public static readonly WizardStep ValuesMapping = new WizardStep("SideSteps/_ValuesMapping", "values-mapping", ProfileScreenButtons.OnlySave);
		
		public static WizardStep[] SideSteps = 
			{
				ValuesMapping
			};
	}
	
	public class ProfileWizardController : BaseController
	{
		/// <summary>
		/// Unity injects this property after construction, so only actions can use it, not the
		/// constructor.
		/// </summary>
		[Dependency] public ISyncProfileService SyncProfileService { get; set; }

		public ProfileWizardController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
		{
		}

		[CustomAuthorize]
		public ActionResult Index(string id)
		{
			CustomAuthorize.SetViewBag(base.ViewBag, HttpContext);
			
			// The timestamp is written on every open, before the id is checked, so new and
			// existing profiles both reset it.
			HttpContext.Session[WizardStep.LastStepChangeKey] = DateTime.UtcNow;

			// A missing id means a new profile: the view gets an empty SyncProfile and nothing is
			// loaded.
			if (id == null)
				return View(new SyncProfile());
			
			try
			{
				// new Guid throws FormatException for text that is not a GUID, which the catch
				// below turns into the Error view. A valid GUID with no stored profile gives
				// "Profile not found".
				var profile = SyncProfileService.Get(new Guid(id));
				return profile == null ? View("Error", new SyncProfileErrorModel("Profile not found")) : View(profile);
			}
			catch (FormatException ex)
			{
				return View("Error", new SyncProfileErrorModel(ex.Message));
			}
		}
	}
}
