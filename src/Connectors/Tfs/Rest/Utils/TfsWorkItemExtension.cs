/*
 * Extracts a GUID-shaped project id from a REST work item's Url, throwing ArgumentException when
 * the Url is empty or holds no such value.
 */
using System;
using System.Text.RegularExpressions;
using synchronizer.Extensions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace synchronizer.Connectors.Tfs.Rest.Utils
{
    public static class TfsWorkItemExtension
    {
        /// <summary>
        /// Matches 32 hex digits in 8-4-4-4-12 groups with optional hyphens, ignoring case. The
        /// pattern is unanchored, so the first such run anywhere in the Url is returned as written.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"[0-9a-f]{8}[-]?([0-9a-f]{4}[-]?){3}[0-9a-f]{12}", RegexOptions.IgnoreCase);

        public static string ProjectId(this WorkItem value)
        {
            if (value.Url.IsNullOrEmpty())
            {
                throw new ArgumentException($"{nameof(value.Url)} can't be null", nameof(value));
            }

            var match = Pattern.Match(value.Url);

            if (match.Success)
            {
                return match.Value;
            }

            throw new ArgumentException($"{nameof(value.Url)} does not contain projectId", nameof(value));
        }
    }
}
