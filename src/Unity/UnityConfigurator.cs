/*
 * Builds the application's Unity container by hand. Most services are created with new and
 * registered as single instances, so every resolve returns the same object. They are then wired to
 * each other through settable properties, which lets services that need one another, such as the
 * Jira and TFS services, hold mutual references. The remaining types are registered with a
 * container-controlled lifetime and are built on first resolve. The order matters: all
 * registrations come first, then BuildUp fills the pre-built objects, then explicit property
 * assignments, and only at the end are the configured() hooks called, once every reference is in
 * place.
 */
using System.Reactive.PlatformServices;
using System.Web.Mvc;
using log4net;
using Unity;
using Unity.Lifetime;
using synchronizer.Client;
using synchronizer.Connectors.Tfs;
using synchronizer.Services;
using synchronizer.Services.Analytics;
using synchronizer.Services.Checkins;
using synchronizer.Tfs4jira2.Configuration.Services;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Initial;
using synchronizer.Utils;

namespace synchronizer.Unity
{
    /// <summary>
    /// Static-only composition root. Each call to GetContainer builds a new container and a new set
    /// of service objects, so two calls give two unconnected object graphs, and the second call
    /// overwrites LogService.
    /// </summary>
    public class UnityConfigurator
    {
        /// <summary>
        /// Set near the end of GetContainer to the same object registered as ILogService; it stays
        /// null until GetContainer has run.
        /// </summary>
        public static LogService LogService { get; private set; }

        public static IUnityContainer GetContainer()
        {
            var container = new UnityContainer();

            // Registered without a lifetime manager, so each resolve of IControllerFactory creates
            // a new UnityControllerFactory.
            container.RegisterType<IControllerFactory, UnityControllerFactory>();

            // Created first because LogService takes it in its constructor; it is registered under
            // IConfigService, the declared type of the variable.
            IConfigService configurationService = new ConfigService();
            container.RegisterInstance(configurationService);

            var logService = new LogService(configurationService);
            container.RegisterInstance<ILogService>(logService);

            // The container hands out these exact instances for their interfaces, but their
            // properties are only fully assigned by the end of this method, so nothing should
            // resolve them before it returns.
            var syncProfileService = new SyncProfileService();
            container.RegisterInstance<ISyncProfileService>(syncProfileService);

            var tfsService = new TfsService();
            container.RegisterInstance<ITfsService>(tfsService);

            var tfsWorkItemTransitionerService = new TfsWorkItemTransitionerService();
            container.RegisterInstance<ITfsWorkItemTransitionerService>(tfsWorkItemTransitionerService);

            var jiraService = new JiraService();
            container.RegisterInstance<IJiraService>(jiraService);

            var licenseService = new LicenseService();
            container.RegisterInstance<ILicenseService>(licenseService);

            var synchronizationContextFactory =
                new SynchronizationContextFactory();
            container.RegisterInstance<ISynchronizationContextFactory>(synchronizationContextFactory);

            var jiraIssueTransitionerService = new JiraIssueTransitionerService();
            container.RegisterInstance<IJiraIssueTransitionerService>(jiraIssueTransitionerService);

            var checkinsScanningService = new CheckinsScanningService();
            container.RegisterInstance<ICheckinsScanningService>(checkinsScanningService);

            // The factory itself is not registered; this one instance is shared by
            // AssociatedCheckins and by the checkins scanning service below.
            var tfsProjectCollectionSourceFactory = new TfsProjectCollectionSourceFactory();
            var associatedCheckins = new AssociatedCheckins(syncProfileService, tfsProjectCollectionSourceFactory);
            // Registered under its concrete type, as are the sprints, health and linking services
            // further down, so it must be resolved by that class and not by an interface.
            container.RegisterInstance(associatedCheckins);

            var cryptoService = new CryptoService();
            container.RegisterInstance<ICryptoService>(cryptoService);
            
            var synchronizationService = new SynchronizationService();
            container.RegisterInstance<ISynchronizationService>(synchronizationService);

            var initialSynchronizationService = new InitialSynchronizationService();
            container.RegisterInstance<IInitialSynchronizationService>(initialSynchronizationService);

            var initialSyncLogService = new InitialSyncLogService();
            container.RegisterInstance<IInitialSyncLogService>(initialSyncLogService);

            // The scanning service's dependencies are assigned in two groups, here and after
            // BuildUp; all of them are set before its configured() runs.
            checkinsScanningService.TfsService = tfsService;
            checkinsScanningService.SyncProfileService = syncProfileService;
            checkinsScanningService.AssociatedCheckins = associatedCheckins;
            checkinsScanningService.TfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory;

            var commentSynchronizationService = new CommentSynchronizationService(jiraService);
            container.RegisterInstance<ICommentSynchronizationService>(commentSynchronizationService);

            var subtaskSynchronizationService = new SubtaskSynchronizationService(jiraService, tfsService);
            container.RegisterInstance<ISubtaskSynchronizationService>(subtaskSynchronizationService);

            var filterService = new FilterService();
            container.RegisterInstance<IFilterService>(filterService);

            // The cycle factory and the initial and periodic synchronizers are not registered;
            // they are reachable only through the scheduler service built from them.
            var singleSynchronizationCycleFactory = new SingleSynchronizationCycleFactory(
                synchronizationService, tfsService, jiraService, filterService, syncProfileService,
                commentSynchronizationService, subtaskSynchronizationService);

            var initialSynchronizer = new InitialSynchronizer(initialSynchronizationService);

            IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService =
                new RealtimeSynchronizationAnalyticsService();

            // The analytics service passed here is the one created directly above, and BuildUp
            // fills it in later.
            var periodicSynchronizer = new PeriodicSynchronizer(new DefaultSystemClock(),
                realtimeSynchronizationAnalyticsService, singleSynchronizationCycleFactory,
                synchronizationService);

            // The scheduler receives the same instances registered above, so it shares state with
            // everything else that resolves those interfaces.
            var schedulerService = new SchedulerService(syncProfileService, initialSynchronizer,
                periodicSynchronizer, checkinsScanningService, licenseService, jiraService,
                synchronizationContextFactory);
            container.RegisterInstance<ISchedulerService>(schedulerService);

            var applicationSettingsService = new ApplicationSettingsService();
            container.RegisterInstance<IApplicationSettingsService>(applicationSettingsService);

            var jiraSprintsService = new JiraSprintsService();
            container.RegisterInstance(jiraSprintsService);

            var profileHealth = new ProfileHealth();
            container.RegisterInstance(profileHealth);

            var jiraHealth = new JiraHealth();
            container.RegisterInstance(jiraHealth);

            var tfsHealth = new TfsHealth();
            container.RegisterInstance(tfsHealth);

            var itemsLinkingConfigurationService = new ItemsLinkingConfigurationService();
            container.RegisterInstance(itemsLinkingConfigurationService);

            // ContainerControlledLifetimeManager keeps one instance per container: the first
            // resolve constructs the type with its dependencies, and every later resolve returns
            // that same object.
            container.RegisterType<IRestClient, RestClient>(new ContainerControlledLifetimeManager());
            container.RegisterType<IHttpClientWrapper, HttpClientWrapper>(new ContainerControlledLifetimeManager());
            container.RegisterType<ITfsGitClient, TfsGitClient>(new ContainerControlledLifetimeManager());
            container.RegisterType<ITfsGitScanningService, TfsGitScanningService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IGoogleAnalyticsClient, GoogleAnalyticsClient>(
                new ContainerControlledLifetimeManager());
            container.RegisterType<IRealtimeSynchronizationAnalyticsService, RealtimeSynchronizationAnalyticsService>(
                new ContainerControlledLifetimeManager());
            container.RegisterType<IInitialSynchronizationAnalyticsService, InitialSynchronizationAnalyticsService>(
                new ContainerControlledLifetimeManager());
            container.RegisterType<IProfileConfigurationAnalyticsService, ProfileConfigurationAnalyticsService>(
                new ContainerControlledLifetimeManager());
            container.RegisterType<MailNotificationsAnalyticsService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IConfigurationExportService, ConfigurationExportService>(
                new ContainerControlledLifetimeManager());
            container.RegisterType<LoggingEventsBuffer>(new ContainerControlledLifetimeManager());
            container.RegisterType<MailNotificationService>(new ContainerControlledLifetimeManager());
            container.RegisterType<JiraUsersProvider>(new ContainerControlledLifetimeManager());

            // BuildUp runs only after every registration above, so any dependency it injects into
            // these pre-built objects, including the container-controlled types, can already be
            // resolved.
            container.BuildUp(realtimeSynchronizationAnalyticsService);
            container.BuildUp(checkinsScanningService);
            container.BuildUp(synchronizationService);
            container.BuildUp(initialSynchronizationService);
            container.BuildUp(jiraService);
            container.BuildUp(tfsService);
            container.BuildUp(profileHealth);
            container.BuildUp(tfsHealth);
            container.BuildUp(itemsLinkingConfigurationService);
            container.BuildUp(syncProfileService);
            container.BuildUp(logService);
            container.BuildUp(schedulerService);

            // Hand wiring after BuildUp creates reference cycles that constructor injection could
            // not build, for example Jira to TFS and back, or the scheduler holding the profile
            // service while the profile service holds the scheduler.
            jiraService.JiraIssueTransitionerService = jiraIssueTransitionerService;
            jiraService.TfsService = tfsService;
            jiraService.ProfileService = syncProfileService;
            jiraService.SynchronizationService = synchronizationService;
            jiraService.SubtasksSynchronizer = subtaskSynchronizationService;
            jiraService.InitialSyncLogService = initialSyncLogService;
            jiraService.JiraSprintsService = jiraSprintsService;

            jiraIssueTransitionerService.TfsService = tfsService;

            // BuildUp does not inject into an object registered as an instance of its own type.
            profileHealth.JiraHealth = jiraHealth;
            profileHealth.TfsHealth = tfsHealth;

            checkinsScanningService.JiraService = jiraService;
            checkinsScanningService.ApplicationSettingsService = applicationSettingsService;

            tfsService.TfsWorkItemTransitionerService = tfsWorkItemTransitionerService;
            tfsService.JiraService = jiraService;
            tfsService.SynchronizationService = synchronizationService;
            tfsService.SubtasksSynchronizer = subtaskSynchronizationService;
            tfsService.InitialSyncLogService = initialSyncLogService;

            tfsWorkItemTransitionerService.SynchronizationService = synchronizationService;
            tfsWorkItemTransitionerService.TfsService = tfsService;

            synchronizationService.JiraService = jiraService;
            synchronizationService.TfsService = tfsService;
            synchronizationService.FilterService = filterService;
            synchronizationService.ProfileService = syncProfileService;
            synchronizationService.CommentsSynchronizer = commentSynchronizationService;
            synchronizationService.SubtasksSynchronizer = subtaskSynchronizationService;
            synchronizationService.InitialSyncLogService = initialSyncLogService;

            initialSynchronizationService.JiraService = jiraService;
            initialSynchronizationService.TfsService = tfsService;
            initialSynchronizationService.ProfileService = syncProfileService;
            initialSynchronizationService.SynchronizationService = synchronizationService;
            initialSynchronizationService.InitialSyncLogService = initialSyncLogService;
            initialSynchronizationService.FilterService = filterService;
            initialSynchronizationService.LicenseService = licenseService;
            initialSynchronizationService.JiraSprintsService = jiraSprintsService;
            // A new pair synchronizer is built here, using the same Jira, TFS, profile, filter and
            // comment service instances as the rest of the graph.
            initialSynchronizationService.InitialSynchronizationPairSync = new InitialSynchronizationPairSynchronizer(
                jiraService,
                tfsService,
                syncProfileService,
                filterService,
                commentSynchronizationService
            );

            licenseService.JiraService = jiraService;

            // Closes the cycle with the scheduler, which received syncProfileService in its
            // constructor above.
            syncProfileService.SchedulerService = schedulerService;
            syncProfileService.SynchronizationService = synchronizationService;
            syncProfileService.TfsService = tfsService;
            syncProfileService.JiraService = jiraService;
            syncProfileService.ItemsLinkingConfigurationService = itemsLinkingConfigurationService;

            filterService.InitialSyncLogService = initialSyncLogService;

            applicationSettingsService.SyncProfileService = syncProfileService;

            // Published only after the log service has been built up, so static readers get the
            // fully prepared instance.
            LogService = logService;

            // The configured() calls come last so that each service sees every property assigned
            // above; calling one earlier would run it against a partly wired object.
            tfsService.configured();
            jiraService.configured();
            syncProfileService.configured();
            checkinsScanningService.configured();
            cryptoService.configured();

            // The returned container holds every registration above; the hand-built objects and
            // their property wiring are identical for every resolve from it.
            return container;
        }
    }
}
