/*
 * Records how users set up a synchronization profile, through the wizard or by hand, and how they
 * change field, link and hierarchy mappings. Every method sends one event to the profile
 * configuration category, with an action built from a fixed prefix plus the caller's detail.
 * StepFinished is the exception: it also sends a timing event for the step. The client arrives by
 * Unity property injection and must be set before any call. The class keeps no state, so
 * WizardStarted, StepFinished and WizardFinished are tied together only by the order in which
 * callers send them.
 */
using System;
using log4net;
using Unity;
using synchronizer.Client;

namespace synchronizer.Services.Analytics
{
    public class ProfileConfigurationAnalyticsService : IProfileConfigurationAnalyticsService
    {
        /// <summary>
        /// These are action prefixes; the mapping prefix is extended with "fields", "links" or
        /// "hierarchy" segments by the methods below.
        /// </summary>
        private const string EventActionPrefixStarted = "profile wizard started";
        private const string EventActionPrefixStep = "profile wizard step";
        private const string EventActionPrefixFinished = "profile wizard finished";
        private const string EventActionPrefixManualProfileCreate = "manual profile configuration : create";
        private const string EventActionPrefixManualProfileEdit = "manual profile configuration : edit";
        private const string EventActionPrefixMapping = "mapping";

        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        public void WizardStarted()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, EventActionPrefixStarted);
        }

        /// <summary>
        /// The step id goes into the action verbatim. For example, step "mapping" gives "profile
        /// wizard step : mapping" for both the count event and the timing event, so the two pair up
        /// by action.
        /// </summary>
        public void StepFinished(string stepId, TimeSpan duration)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,$"{EventActionPrefixStep} : {stepId}");
            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixStep} : {stepId}", duration);
        }

        public void WizardFinished()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, EventActionPrefixFinished);
        }

        public void ManualProfileCreate()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, EventActionPrefixManualProfileCreate);
        }

        public void ManualProfileEdit()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,EventActionPrefixManualProfileEdit);
        }

        /// <summary>
        /// The action keeps a space after fieldsPair, as FieldsUnmapped does. Anything that matches
        /// these actions exactly must include that space.
        /// </summary>
        public void FieldsMapped(string fieldsPair)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : fields mapped : {fieldsPair} ");
        }

        public void FieldsUnmapped(string fieldsPair)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : fields unmapped : {fieldsPair} ");
        }

        public void LinksMapped()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : links mapped");
        }

        public void LinksUnmapped()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,$"{EventActionPrefixMapping} : links unmapped");
        }

        public void LinksViewed()
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,$"{EventActionPrefixMapping} : links viewed");
        }

        public void HierarchyUsageSwitched(bool isEnabled)
        {
            // Written as lowercase "enabled" or "disabled", the same wording as the epic links
            // switch.
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,$"{EventActionPrefixMapping} : hierarchy : {(isEnabled ? "enabled" : "disabled")}");
        }

        public void HierarchyJiraLinkSelected(string jiraLinkTypeLabel)
        {
            // A null or empty label is reported as "unselected". Otherwise the label is embedded,
            // as in "mapping : hierarchy : Jira link selected : relates".
            var selected = !string.IsNullOrEmpty(jiraLinkTypeLabel) ? $"selected : {jiraLinkTypeLabel}" : "unselected";
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : hierarchy : Jira link {selected}");
        }

        public void HierarchyEpicLinksUsageSwitched(bool isEnabled)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : hierarchy : epic links : {(isEnabled ? "enabled" : "disabled")}");
        }

        public void HierarchyJiraLinkIsInvertedSwitched(bool jiraLinkIsInverted)
        {
            // The flag is interpolated directly, so the action ends in "True" or "False" as
            // bool.ToString() writes it. This differs from the enabled/disabled wording of the
            // other hierarchy switches.
            AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{EventActionPrefixMapping} : hierarchy : Jira link inverted : {jiraLinkIsInverted}");
        }
    }
}
