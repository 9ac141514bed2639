/*
 * Combines the Jira and TFS health checks for a profile into one list, with the Jira groups first.
 * Unity injects both checkers through properties marked [Dependency], so an instance created
 * outside the container has null checkers.
 */
using System.Collections.Generic;
using Unity;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services
{
    public class ProfileHealth
    {
        [Dependency]
        public JiraHealth JiraHealth { get; set; }

        [Dependency]
        public TfsHealth TfsHealth { get; set; }

        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile, TfsCredentials tfsCredentials)
        {
            var resultGroups = new List<HealthCheckResultGroup>();

            // The TFS checks run even when the Jira checks failed; each checker stops only its own
            // sequence.
            resultGroups.AddRange(JiraHealth.Check(synchronizationProfile));

            var tfsResultGroups = TfsHealth.Check(synchronizationProfile, tfsCredentials);
            resultGroups.AddRange(tfsResultGroups); 

            return resultGroups;
        }
    }
}
