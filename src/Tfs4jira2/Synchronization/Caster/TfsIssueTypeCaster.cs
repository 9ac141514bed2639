/*
 * Resolves the Jira issue type for a TFS work item by handing the stored field metadata and TFS
 * service to FieldMapper.GetJiraIssueType. The two public methods differ only in the final flag,
 * which is true when special values are allowed.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using log4net;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Services;
using synchronizer.Mapping;
using synchronizer.Domain;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
	public class TfsIssueTypeCaster
	{
		private readonly Dictionary<string, JiraFieldMeta> fieldsMetadata;
		private readonly ITfsService tfsService;

		/// <summary>
		/// Leaves both fields null, so calls through an instance built this way pass null metadata
		/// and a null service to the mapper.
		/// </summary>
		public TfsIssueTypeCaster()
		{
		}

		public TfsIssueTypeCaster(Dictionary<string, JiraFieldMeta> fieldsMetadata, ITfsService tfsService)
		{
			this.fieldsMetadata = fieldsMetadata;
			this.tfsService = tfsService;
		}

		public JToken FromTFS(IItem wi, bool isSubtask, SynchronizationContext context)
		{
			return FieldMapper.GetJiraIssueType(tfsService, isSubtask, context, fieldsMetadata, wi, false);
		}

		public virtual JToken FromTFSWithAllowedSpecialValues(IItem wi, bool isSubtask, SynchronizationContext context)
		{
			return FieldMapper.GetJiraIssueType(tfsService, isSubtask, context, fieldsMetadata, wi, true);
		}
	}
}
