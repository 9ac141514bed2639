/*
 * Turns buffered log events into notification mail. RunTask drains the buffer. When an enabled
 * SMTP configuration exists, it merges similar bunches, saves them through the repository, then
 * mails every event the repository reports as unsent. Those events are marked sent only if the
 * send succeeds. Any exception is logged and not rethrown, so a failing run does not reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Models;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Services.MailNotifications;

namespace synchronizer.Tfs4jira2.Services
{
    public class MailNotificationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MailNotificationService));

        private readonly LoggingEventsBuffer loggingEventsBuffer;
        private readonly LoggingEventRepository loggingEventRepository;
        private readonly SmtpConfigurationRepository smtpConfigurationRepository;

        public MailNotificationService(LoggingEventsBuffer loggingEventsBuffer, LoggingEventRepository loggingEventRepository, SmtpConfigurationRepository smtpConfigurationRepository)
        {
            this.loggingEventsBuffer = loggingEventsBuffer;
            this.loggingEventRepository = loggingEventRepository;
            this.smtpConfigurationRepository = smtpConfigurationRepository;
        }

        public void RunTask()
        {
            Log.Debug("Mail notification service task started");

            try
            {
                var smtpConfiguration = smtpConfigurationRepository.Get();
                // The buffer is drained before the enabled check, so bunches drained while mail is
                // disabled or has no configuration are not saved.
                var loggingEvents = loggingEventsBuffer.GetLoggingEvents();

                if (IsMailConfigurationEnabled(smtpConfiguration))
                {
                    SaveLoggingEventsInDb(loggingEvents);
                    // ValueUnsafe cannot meet None here, because the check above is true only for
                    // Some with IsEnabled set.
                    SendEventsFromDbByMail(smtpConfiguration.ValueUnsafe());
                }
                else
                {
                    Log.Debug("Mail notifications not enabled");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"There was an error in MailNotificationsService: {ex.Message}", ex);
            }

            Log.Debug("Mail notification service task finished");
        }

        private bool IsMailConfigurationEnabled(Option<SmtpConfiguration> smtpConfiguration)
        {
            return smtpConfiguration.Match(configuration => configuration.IsEnabled, () => false);
        }

        private void SaveLoggingEventsInDb(IEnumerable<LoggingEventsBunch> loggingEventsBunches)
        {
            var uniqueLoggingEventsBunches = CompactEventsBunches(loggingEventsBunches);
            Log.Debug($"Found {uniqueLoggingEventsBunches.Count} unique loggingEventsBunches");
            if (uniqueLoggingEventsBunches.Any())
            {
                loggingEventRepository.MergeAndSaveEvents(uniqueLoggingEventsBunches);
            }
        }

        /// <summary>
        /// Keeps the first bunch of each similarity group and merges later similar ones into it, in
        /// input order. Example: A, B, A2 with A2 similar to A gives A (merged with A2) followed by
        /// B. Each candidate is compared against every kept bunch.
        /// </summary>
        private IList<LoggingEventsBunch> CompactEventsBunches(IEnumerable<LoggingEventsBunch> loggingEventsBunchList)
        {
            IList<LoggingEventsBunch> uniqueLoggingEventsBunchList = new List<LoggingEventsBunch>();
            foreach (var candidateEventsBunch in loggingEventsBunchList)
            {
                var existingSimilarBunch = uniqueLoggingEventsBunchList
                    .FirstOrDefault(existingBunch => existingBunch.IsSimilarTo(candidateEventsBunch));
                if (existingSimilarBunch != null)
                {
                    existingSimilarBunch.MergeWith(candidateEventsBunch);
                }
                else
                {
                    uniqueLoggingEventsBunchList.Add(candidateEventsBunch);
                }
            }

            return uniqueLoggingEventsBunchList;
        }

        /// <summary>
        /// The repository's unsent events can include ones whose mail failed on earlier runs.
        /// Because marking happens only when Send returns true, failed sends are tried again next
        /// run.
        /// </summary>
        private void SendEventsFromDbByMail(SmtpConfiguration smtpConfiguration)
        {
            var unsentLoggingEvents = loggingEventRepository.GetNotYetSentLoggingEvents();
            if (!unsentLoggingEvents.Any())
            {
                return;
            }

            Mail mail = new Mail(smtpConfiguration);
            if (mail.Send(unsentLoggingEvents))
            {
                loggingEventRepository.MarkLoggingEventsAsSent(unsentLoggingEvents);
            }
        }
    }
}
