/*
 * Drives background work from three timers that configured() starts: profile synchronization plus
 * source scanning every 3 seconds, commit-detail fetching every 3 seconds throttled to about 29
 * seconds, and mail notifications once at start and then every minute. Each task runs through
 * timerHandler under its own static lock, so a tick that arrives while the same task is still
 * running is skipped, not queued. A synchronization tick runs enabled profiles whose interval has
 * passed, then profiles still in initial sync, then the source scanner.
 */
using log4net;
using Unity;
using synchronizer.Db;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
	public class SchedulerService : ISchedulerService, IConfigured
	{
		private static readonly TimeSpan MailNotificationsInterval = TimeSpan.FromMinutes(1);

		private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(SchedulerService));
        /// <summary>
        /// Static, so these locks are shared by every instance of this class in the process.
        /// </summary>
        private static readonly object synchronizerLock = new object();
		private static readonly object vcsScanningLock = new object();
		private static readonly object mailNotificationsLock = new object();
        /// <summary>
        /// Starts at MinValue so the first VCS tick always passes the 29-second check; written only
        /// under vcsScanningLock.
        /// </summary>
        private static DateTime lastVcsScanningRunTime = DateTime.MinValue;

		private readonly ISyncProfileService syncProfileService;
		private readonly IInitialSynchronizer initialSynchronizer;
		private readonly IPeriodicSynchronizer periodicSynchronizer;
		private readonly ICheckinsScanningService checkinsScanningService;
		private readonly ILicenseService licenseService;
		private readonly ISynchronizationContextFactory synchronizationContextFactory;
		private readonly IJiraService jiraService;
		private System.Timers.Timer synchronizerTimer;
		private System.Timers.Timer backgroundVcsScanningTimer;
		private System.Timers.Timer backgroundMailNotificationsTimer;

		[Dependency]
		public MailNotificationService MailNotificationService { get; set; }

        public SchedulerService(ISyncProfileService syncProfileService, IInitialSynchronizer initialSynchronizer, IPeriodicSynchronizer periodicSynchronizer, ICheckinsScanningService checkinsScanningService, ILicenseService licenseService, IJiraService jiraService, ISynchronizationContextFactory synchronizationContextFactory)
        {
            this.syncProfileService = syncProfileService;
            this.initialSynchronizer = initialSynchronizer;
            this.periodicSynchronizer = periodicSynchronizer;
            this.checkinsScanningService = checkinsScanningService;
            this.licenseService = licenseService;
            this.jiraService = jiraService;
            this.synchronizationContextFactory = synchronizationContextFactory;
        }

		/// <summary>
		/// Each Reschedule method throws if its timer already exists, so a second call throws at
		/// the first of them.
		/// </summary>
		public void configured()
		{
			Reschedule();
			RescheduleVcsScanning();
			RescheduleMailNotifications();
		}

		public void ScheduleSynchronizerHandler(object sender, ElapsedEventArgs e)
		{
			timerHandler(synchronizerLock, () =>
            {
                // The manual connection is disposed only once both the profile runs and the
                // scanner have finished.
                using (var manualConnection = DbConnectionPool.CreateManualConnection())
                {
                    runSyncProfiles(CancellationToken.None);
                    runSourceScanner();
                }
            });
		}

		public void ScheduleVcsScanningHandler(object sender, ElapsedEventArgs e)
		{
			timerHandler(vcsScanningLock, () =>
            {
                // Backward compatibility: VCS-Scanning is run in "ScheduleSynchronizerHandler" method now
                // So we do not handle scheduled execution here - execute any way at most every 29 seconds after last execution start
                // This separate thread with timer is a minimal change without possible BC problems
                if (DateTime.Now.Subtract(lastVcsScanningRunTime).TotalMilliseconds < 29000)
                {
                    return;
                }

                // Set before the fetch, so the 29 seconds count from the start of a run and a
                // failed run still waits the full gap. Example: a run started at 12:00:00 blocks
                // ticks until 12:00:29, and the next run starts at the first 3-second tick after
                // that.
                lastVcsScanningRunTime = DateTime.Now;

				try
				{
                    Log.Debug("VCS Scanning started");
					checkinsScanningService.FetchCommitDetailsForAllRepositories();
                    Log.Debug("VCS Scanning finished");
				}
				catch (Exception Exception)
				{
					Log.Warn("Error in VCS Scanning", Exception);
				}
			});
		}

		private void timerHandler(object locker, Action handler)
		{
			// TryEnter without a timeout returns at once, so an overlapping tick ends without
			// blocking its thread.
			if (!Monitor.TryEnter(locker))
			{
				return;
			}

			try
			{
				handler();
			}
			finally
			{
				// Released in finally so an exception from the handler does not leave the task
				// locked for good.
				Monitor.Exit(locker);
			}
		}

		private void runSourceScanner()
		{
			try
			{
				checkinsScanningService.MaybeRunAll();
			}
			catch (Exception exception)
			{
				Log.Warn("Error running source repository scanner", exception);
			}
		}

		private void runSyncProfiles(CancellationToken cancellationToken)
		{
			try
			{
				ICollection<SyncProfile> syncProfiles = syncProfileService.GetAll(cancellationToken);
				var syncProfilesCopy = new List<SyncProfile>();
				syncProfilesCopy.AddRange(syncProfiles);

				// Only enabled profiles that are not in initial sync get the interval check.
				// RunSyncProfile catches its own errors, so an exception here comes from loading
				// metadata or creating the context, and it ends the rest of this pass through the
				// outer catch.
				foreach (SyncProfile syncProfile in syncProfilesCopy.Where(syncProfile =>
                    syncProfile.State == SyncProfileState.Enabled && !syncProfile.IsInitialSyncInProgress))
				{
                    Dictionary<string, JiraFieldMeta> jiraFieldsMetadata = jiraService.GetCachedFieldsMetadata(syncProfile);

                    // The context is disposed after each profile, whether or not its run was due.
                    using (SynchronizationContext context = synchronizationContextFactory.Create(syncProfile, jiraFieldsMetadata))
                    {
                        MaybeRunSyncProfile(context, cancellationToken);
                    }
				}

				var initiallySyncProfilesCopy = new List<SyncProfile>();
				initiallySyncProfilesCopy.AddRange(syncProfiles);
				foreach (SyncProfile syncProfile in syncProfilesCopy.Where(syncProfile => syncProfile.IsInitialSyncInProgress))
				{
                    Dictionary<string, JiraFieldMeta> jiraFieldsMetadata = jiraService.GetCachedFieldsMetadata(syncProfile);

                    using (SynchronizationContext context = synchronizationContextFactory.Create(syncProfile, jiraFieldsMetadata))
                    {
                        // Initial sync runs on every tick with no interval check, and here it gets
                        // no license check and no scan-date update.
                        MaybeRunInitialSyncProfile(context, cancellationToken);
                    }
				}
			}
			catch (Exception exception)
			{
				Log.Warn("Error running synchronization", exception);
			}
		}

		public void Reschedule()
		{
		    if (synchronizerTimer != null)
		    {
				// A second call throws instead of starting a second timer for the same handler.
				throw new Exception("Synchronizer timer already started");
		    }

		    synchronizerTimer = rescheduleTimer(ScheduleSynchronizerHandler);
		}

		public void RescheduleVcsScanning()
		{
		    if (backgroundVcsScanningTimer != null)
		    {
				throw new Exception("VCS-scanning timer already started");
		    }

		    backgroundVcsScanningTimer = rescheduleTimer(ScheduleVcsScanningHandler);
		}

		public void RescheduleMailNotifications()
		{
			if (backgroundMailNotificationsTimer != null)
			{
				throw new Exception("Mail-Notifications timer already started");
			}

			// The first check runs at once on its own thread instead of waiting a minute for the
			// first tick; the shared lock keeps it from overlapping a timer run.
			var checkThread = new Thread(TryRunMailNotificationsCheck);
			checkThread.Start();

			backgroundMailNotificationsTimer = new System.Timers.Timer(MailNotificationsInterval.TotalMilliseconds);
			backgroundMailNotificationsTimer.Elapsed += (sender, args) =>
			{
				TryRunMailNotificationsCheck();
			};
			backgroundMailNotificationsTimer.Start();
		}

		private void TryRunMailNotificationsCheck()
		{
			timerHandler(mailNotificationsLock, MailNotificationService.RunTask);
		}

		private System.Timers.Timer rescheduleTimer(ElapsedEventHandler handler)
		{
			// With AutoReset true the timer fires every 3000 ms until it is stopped.
			var timer = new System.Timers.Timer { Interval = 3000 };
			timer.Elapsed += handler;
			timer.AutoReset = true;
			timer.Start();
			return timer;
		}

		static private string WrapedLogEntry(string txt)
		{
			// Puts separator lines around the text so the license warning stands out in the log.
			return $"\n=======================================\n\n{txt}\n\n=======================================\n";
		}

		private void MaybeRunInitialSyncProfile(SynchronizationContext context, CancellationToken cancellationToken)
		{
			initialSynchronizer.Synchronize(context, cancellationToken);
		}

		private void MaybeRunSyncProfile(SynchronizationContext context, CancellationToken cancellationToken)
		{
			// Due when LastAttemptedScan plus SyncInterval seconds is now or earlier. Example: a
			// last attempt at 10:00:00 with an interval of 300 is due at 10:05:00, so a tick at
			// 10:04:58 skips and the one at 10:05:01 runs.
			var scanDate = context.SyncProfile.LastAttemptedScan.AddSeconds(context.SyncProfile.SyncInterval);
			if (scanDate.CompareTo(DateTime.Now) <= 0)
			{
				RunSyncProfile(context, cancellationToken);
			}
		}

		private void RunSyncProfile(SynchronizationContext context, CancellationToken cancellationToken)
		{
			Log.Info($"Profile \"{context.SyncProfile.Name}\" synchronization START");

			Log.Debug($"LastAttemptedScan date = {context.SyncProfile.LastAttemptedScan}");
			Log.Debug($"LastSuccessfulScan date = {context.SyncProfile.LastSuccessfulScan}");

			// Captured before the sync, so the recorded time is the run's start and the same value
			// goes to both scan dates.
			var lastAttemptedScan = DateTime.Now;
			var isSynchronizationSuccessful = false;
			try
			{
				if (IsLicenseValid(context.SyncProfile))
				{
					periodicSynchronizer.Synchronize(context, cancellationToken);
					// Success is set only after a licensed sync finishes without throwing; an
					// invalid license or an exception leaves it false.
					isSynchronizationSuccessful = true;

					context.SyncProfile.LastSuccessfulScan = lastAttemptedScan;
				}
				else
				{
					Log.Warn(WrapedLogEntry(context.SyncProfile.OnDemandJira
						? "Invalid license for TFS4JIRA plugin on JIRA Cloud server " + context.SyncProfile.JiraUrl
						: "Synchronizing with Jira server " + context.SyncProfile.JiraUrl + " not allowed - invalid license or expired plugin version"));
				}
			}
			catch (Exception exception)
			{
				Log.Warn($"Error running profile \"{context.SyncProfile.Name}\" synchronization", exception);
			}
			finally
			{
				// Runs even when the license is invalid or the sync throws, so the attempt time
				// and the success flag are always reported.
				syncProfileService.UpdateLastScanDates(context.SyncProfile, lastAttemptedScan,
					isSynchronizationSuccessful);

				Log.Info($"Profile \"{context.SyncProfile.Name}\" synchronization END");
			}
		}

		private bool IsLicenseValid(SyncProfile syncProfile)
		{
			License license = licenseService.GetLicense(syncProfile);
			// A missing license counts as invalid.
			return license != null && license.IsLicenseValid;
		}
	}
}
