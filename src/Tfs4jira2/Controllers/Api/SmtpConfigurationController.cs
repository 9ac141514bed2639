/*
 * Exposes the SMTP configuration used for mail notifications: reading it, saving it, sending a
 * test message and deleting it. Save and Test turn any exception into a 400 HttpException carrying
 * the original message, which GlobalExceptionHandler returns as the response body. Each action
 * also reports its outcome to the mail-notification analytics service.
 */
using System;
using System.Net;
using System.Web.Http;
using synchronizer.Domain.Entity;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Services.MailNotifications;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/notifications/smtp-configuration")]
    public class SmtpConfigurationController : ApiController
    {
        private readonly SmtpConfigurationRepository repository;
        private readonly MailNotificationsAnalyticsService mailNotificationsAnalyticsService;

        public SmtpConfigurationController(MailNotificationsAnalyticsService mailNotificationsAnalyticsService)
        {
            this.mailNotificationsAnalyticsService = mailNotificationsAnalyticsService;
            this.repository = new SmtpConfigurationRepository();
        }

        [HttpGet, Route]
        public SmtpConfiguration Get()
        {
            // With nothing stored, an unsaved default is returned (30-second timeout, port 465,
            // disabled), so the client still gets a form to fill.
            return repository.Get().Match(
                Some: config => config,
                None: () => new SmtpConfiguration
                {
                    TimeoutInSeconds = 30,
                    Port = 465,
                    IsEnabled = false
                }
            );
        }

        [HttpPost, Route]
        public SmtpConfiguration Save(SmtpConfiguration configuration)
        {
            try
            {
                // Read before the repository call, so the analytics event describes the submitted
                // object; an Id of 0 counts as a new configuration.
                var isNewConfiguration = configuration.Id == 0;
                var isConfigurationEnabled = configuration.IsEnabled;

                var savedConfiguration = repository.Save(configuration);

                mailNotificationsAnalyticsService.SmtpConfigurationSaved(isNewConfiguration, isConfigurationEnabled);

                return savedConfiguration;
            }
            catch (Exception e)
            {
                // Also catches failures from the analytics call, so a configuration that was saved
                // can still answer 400.
                throw new HttpException(HttpStatusCode.BadRequest, e.Message);
            }
        }

        [HttpPost, Route("test")]
        public void Test(SmtpConfiguration configuration)
        {
            try
            {
                // Uses the configuration from the request body as sent, without saving it.
                new Mail(configuration).SendTest();

                mailNotificationsAnalyticsService.SmtpConfigurationTestSuccess();
            }
            catch (Exception e)
            {
                mailNotificationsAnalyticsService.SmtpConfigurationTestFailed();
                throw new HttpException(HttpStatusCode.BadRequest, e.Message);
            }
        }

        [HttpDelete, Route("{configId}")]
        public void Delete(int configId)
        {
            repository.Delete(configId);
            mailNotificationsAnalyticsService.SmtpConfigurationDeleted();
        }
    }
}
