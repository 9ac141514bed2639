/*
 * Persisted scan configuration keyed by Guid, holding a Jira URL, a crypto key string and the
 * repositories it covers; ExportAs registers it for export as ICheckinsScanConfigExport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Attachment = System.Net.Mail.Attachment;
using synchronizer.Models.Export;

namespace synchronizer.Domain.scan
{
    [ExportAs(typeof(ICheckinsScanConfigExport))]
    public class JiraCheckinsScanConfig : ICheckinsScanConfigExport
    {
        public JiraCheckinsScanConfig()
        {
        }

        public JiraCheckinsScanConfig(Guid guid, string jiraUrl)
        {
            Guid = guid;
            JiraUrl = jiraUrl;
        }

        [Key]
        public Guid Guid { get; set; }

        [MaxLength(2000)]
        public string JiraUrl { get; set; }

        [MaxLength(4000)]
        public string CryptoKey { get; set; }

        /// <summary>
        /// Being virtual lets EF lazy-load the repositories; the context's model cascades a
        /// config's deletion to them.
        /// </summary>
        public virtual List<TfsRepository> RepoConfigs { get; set; }
    }
}
