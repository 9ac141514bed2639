/*
 * Keeps the first occurrence of each Jira issue key and rejects later ones, using a set that
 * persists for the lifetime of the instance.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class DuplicateIssues
    {
        private readonly HashSet<string> proccessedIssueKeys = new HashSet<string>();

        public bool NotADuplicate(JToken issue)
        {
            // Keys compare ordinally and case-sensitively, because the HashSet uses the default
            // string comparer.
            var key = issue["key"].Value<string>();
            if (proccessedIssueKeys.Contains(key))
            {
                // Do not sync duplicate issues!
                return false;
            }

            proccessedIssueKeys.Add(key);
            return true;
        }
    }
}
