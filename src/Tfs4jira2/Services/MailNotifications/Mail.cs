/*
 * Sends SMTP notifications built from one SmtpConfiguration: either an HTML digest of merged
 * logging events or a plain test message. The digest fills placeholders in an embedded HTML
 * template, with rows rendered from a second embedded template, and lists at most ten bunches.
 * Send reports a delivery failure by returning false, while SendTest lets the exception reach its
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Helpers;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services.MailNotifications
{
    public class Mail
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Mail));
        private const string MAIL_SUBJECT = "TFS4JIRA Synchronizer encountered some problems";
        private const string TEST_MAIL_SUBJECT = "TFS4JIRA Mail notifications test";
        private const string TEST_MAIL_BODY = "This is a test email sent by Synchronizer";
        private const int ERROR_MESSAGE_MAXIMUM_LENGTH = 400;
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:sszzz";

        private readonly SmtpConfiguration smtpConfiguration;

        public Mail(SmtpConfiguration smtpConfiguration)
        {
            this.smtpConfiguration = smtpConfiguration;
        }

        public bool Send(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            // The client and message are built before the try, so a failure while rendering the
            // body propagates instead of returning false.
            SmtpClient smtpClient = GetSmtpClient();
            MailMessage mailMessage = GetMailMessageObject(loggingEventsBunches);

            try
            {
                Log.Debug($"Trying to send email to \"{smtpConfiguration.ToEmailAddress}\" ...");
                smtpClient.Send(mailMessage);
                Log.Debug("Email sent");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Error sending email: {e.Message}", e);
            }
            return false;
        }

        public void SendTest()
        {
            SmtpClient smtpClient = GetSmtpClient();
            MailMessage mailMessage = GetMailMessageObjectForTest();

            Log.Debug($"Trying to send test email to \"{smtpConfiguration.ToEmailAddress}\" ...");
            smtpClient.Send(mailMessage);
            Log.Debug("Test email sent");
        }

        private string GetMailBody(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            string mailBodyHtml = GetMailTemplateInHtml();

            string errorsListInHtml = GetErrorsListInHtml(loggingEventsBunches);

            // Example: 14 bunches give ERRORS_NUMBER 14, ten rows and "...and 4 other errors";
            // with 10 or fewer bunches this text is empty.
            string moreThan10ErrorsInfo = loggingEventsBunches.Count > 10
                ? $"...and {loggingEventsBunches.Count - 10} other errors"
                : "";

            string synchronizerUrl = GetSynchronizerUrlTag();

            return mailBodyHtml
                .Replace("{{ERRORS_NUMBER}}", loggingEventsBunches.Count.ToString())
                .Replace("{{ERRORS_LIST}}", errorsListInHtml)
                .Replace("{{MORE_THAN_10_ERRORS_INFO}}", moreThan10ErrorsInfo)
                .Replace("{{SYNCHRONIZER}}", synchronizerUrl);
        }

        private string GetErrorsListInHtml(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            string errorRowHtmlWithoutReplacedValues = GetErrorRowHtml();

            IList<string> errorsInHtmlList = new List<string>();

            // The ten rows kept are those with the earliest FirstOccurenceTime. Each row shows the
            // message passed through Truncate with 400 and HTML-encoded, the last occurrence time
            // with its UTC offset, and the merged event count.
            loggingEventsBunches
                .OrderBy(loggingEventsBunch => loggingEventsBunch.FirstOccurenceTime)
                .Take(10)
                .ForEach(
                    loggingEventsBunch =>
                        errorsInHtmlList.Add(errorRowHtmlWithoutReplacedValues
                            .Replace("{{DETAILS}}", WebUtility.HtmlEncode(loggingEventsBunch.Message.Truncate(ERROR_MESSAGE_MAXIMUM_LENGTH)))
                            .Replace("{{LAST_OCCURENCE_DATETIME}}", loggingEventsBunch.LastOccurenceTime.ToString(DATE_TIME_FORMAT))
                            .Replace("{{NR_OF_OCCURENCES}}", loggingEventsBunch.MergedEventsCount.ToString())));

            return errorsInHtmlList.JoinStrings("\n");
        }

        private string GetErrorRowHtml() => Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("synchronizer.Resources.EmailNotificationsErrorRow.html")
            .ReadToString();

        private string GetMailTemplateInHtml() => Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("synchronizer.Resources.EmailNotificationsTemplate.html")
            .ReadToString();

        /// <summary>
        /// With prefix "[Prod]" the subject becomes "[Prod] TFS4JIRA Synchronizer encountered some
        /// problems"; a prefix for which IsNullOrEmpty holds leaves the subject unchanged.
        /// </summary>
        private string PrefixMailSubjectIfNeeded(string mailSubject)
        {
            if (!smtpConfiguration.EmailSubjectPrefix.IsNullOrEmpty())
                return $"{smtpConfiguration.EmailSubjectPrefix} {mailSubject}";
            else
                return $"{mailSubject}";
        }

        /// <summary>
        /// The result replaces {{SYNCHRONIZER}}, becoming a link only when SynchronizerUrl is set.
        /// </summary>
        private string GetSynchronizerUrlTag()
        {
            if (smtpConfiguration.SynchronizerUrl.IsNotEmpty())
                return $"<a href=\"{ smtpConfiguration.SynchronizerUrl }\">Synchronizer</a>";
            else
                return $"Synchronizer";
        }

        private SmtpClient GetSmtpClient()
        {
            // A new client is built for each send. UseDefaultCredentials is assigned before
            // Credentials because assigning it resets Credentials, so swapping the two would drop
            // the configured user.
            SmtpClient smtpClient = new SmtpClient()
            {
                Host = smtpConfiguration.HostName,
                Port = smtpConfiguration.Port,

                EnableSsl = smtpConfiguration.UseSSL,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = smtpConfiguration.TimeoutInMilliseconds,

                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(smtpConfiguration.UserName, smtpConfiguration.Password)
            };

            return smtpClient;
        }

        private MailMessage GetMailMessageObject(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            return new MailMessage(smtpConfiguration.FromEmailAddress, smtpConfiguration.ToEmailAddress)
            {
                Subject = PrefixMailSubjectIfNeeded(MAIL_SUBJECT),
                Body = GetMailBody(loggingEventsBunches),
                IsBodyHtml = true
            };
        }

        /// <summary>
        /// The subject carries the local send time so repeated tests can be told apart. The body
        /// stays plain text because IsBodyHtml is left unset.
        /// </summary>
        private MailMessage GetMailMessageObjectForTest()
        {
            string nowDateTime = DateTime.Now.ToString(DATE_TIME_FORMAT);

            return new MailMessage(smtpConfiguration.FromEmailAddress, smtpConfiguration.ToEmailAddress)
            {
                Subject = PrefixMailSubjectIfNeeded($"{TEST_MAIL_SUBJECT} - {nowDateTime}"),
                Body = TEST_MAIL_BODY
            };
        }
    }
}
