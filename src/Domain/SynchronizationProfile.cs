/*
 * Wraps a persisted SyncProfile record and exposes its settings as properties, most of them
 * reading through to the wrapped record and the writable ones writing straight back into it. The
 * constructor also builds TfsCredentials once from the TFS connection fields, so later edits to
 * those fields on the record do not reach the credentials object. Direction checks decode bits:
 * SyncDirection flags for issues, and integer masks for remote links and attachments where bit 1
 * means toward Jira and bit 2 toward TFS. Subtask detection looks up the field mapping for a
 * special Jira field name and matches the work item type against its default or value mappings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using LanguageExt;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Models;

namespace synchronizer.Domain
{
    public class SynchronizationProfile
    {
        /// <summary>
        /// Only set by the constructor taking a SyncProfile; with the parameterless constructor it
        /// stays null and any property backed by it throws NullReferenceException when read.
        /// </summary>
        private readonly SyncProfile syncProfile;

        public TfsCredentials TfsCredentials { get; }
        
        public virtual int HierarchyJiraLinkType => syncProfile.HierarchyJiraLinkType;

        public virtual bool HierarchySyncIsOn => syncProfile.HierarchySyncIsOn;

        public virtual bool HierarchyUseEpicLinks => syncProfile.HierarchyUseEpicLinks;

        public virtual bool HierarchyJiraLinkIsInverted => syncProfile.HierarchyJiraLinkIsInverted;

        public virtual string Name => syncProfile.Name;
        
        public virtual bool JiraIsCloud => syncProfile.OnDemandJira;

        public virtual int? UserMappingsConfigurationId => syncProfile.UserMappingsConfigurationId;
        
        public string TfsLinkTypeForSubtasks => syncProfile.TfsLinkTypeForSubtasks;

        /// <summary>
        /// True when either attachment bit is set; for example, mode 2 gives true through the TFS
        /// check alone, and mode 0 gives false.
        /// </summary>
        public bool AttachmentsSyncIsOn => ShouldSynchronizeAttachmentsToTfs() || ShouldSynchronizeAttachmentsToJira();

        public int AttachmentMappingMode => syncProfile.AttachmentMappingMode;

        public string TfsWorkItemTypeField => syncProfile.TfsWorkItemTypeField;

        public bool HasDefaultTfsWorkItemTypeField => syncProfile.HasDefaultTfsWorkItemTypeField;
        
        public IEnumerable<FieldMapping> FieldMappings => syncProfile.FieldMappings;
        
        /// <summary>
        /// Any direction other than Nowhere turns comment sync on.
        /// </summary>
        public bool CommentsSyncIsOn => syncProfile.CommentSyncDirection != CommentSyncDirection.Nowhere;

        public SynchronizationProfile(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
            // Built from the values present at construction time.
            TfsCredentials = new TfsCredentials(
                syncProfile.HostedTfs, 
                syncProfile.TfsUrl,
                syncProfile.TfsUser,
                syncProfile.TfsDomain,
                syncProfile.TfsPassword,
                syncProfile.TfsCollection);
        }

        public SynchronizationProfile()
        {
        }

        public virtual Guid Guid
        {
            get { return syncProfile.Guid; }
            set { syncProfile.Guid = value; }
        }
        
        /// <summary>
        /// Returns false when no field mapping targets the subtask issue type Jira field; otherwise
        /// the result comes from WorkItemMappedAsSubtask, which can throw MappingException.
        /// </summary>
        public bool IsWorkItemMappedAsSubtask(IItem tfsWorkItem)
        {
            return GetFieldMappingForJiraName("###TFS4JIRA###.JIRA.subtask.issuetype").Some(
                mappingForSubtasks => WorkItemMappedAsSubtask(tfsWorkItem, mappingForSubtasks)).None(
                () => false);
        }

        /// <summary>
        /// Order matters: the mode is checked first, so a mapping in Copy value mode throws even if
        /// it has a default. Any usable default then marks every work item as a subtask. Otherwise
        /// the type name must equal some value mapping's TfsValue with a case-sensitive comparison,
        /// so type Task matches TfsValue Task but not task.
        /// </summary>
        private bool WorkItemMappedAsSubtask(IItem tfsWorkItem, FieldMapping mappingForSubtasks)
        {
            VerifyMappingModeIsSetToMapValues(mappingForSubtasks);

            if (IsWorkItemTypeAsDefaulValueSet(mappingForSubtasks))
            {
                return true;
            }

            return mappingForSubtasks.ValueMappings.Find(valueMapping => tfsWorkItem.TypeName.Equals(valueMapping.TfsValue)) != null;
        }
        
        public virtual int RemoteLinksMappingMode
        {
            get { return syncProfile.RemoteLinksMappingMode; }
            set { syncProfile.RemoteLinksMappingMode = value; }
        }

        public virtual string JiraUrl
        {
            get { return syncProfile.JiraUrl; }
            set { syncProfile.JiraUrl = value; }
        }

        public virtual string JiraUser
        {
            get { return syncProfile.JiraUser; }
            set { syncProfile.JiraUser = value; }
        }

        public virtual string JiraPassword
        {
            get { return syncProfile.JiraPassword; }
            set { syncProfile.JiraPassword = value; }
        }

        public virtual string JiraProject
        {
            get { return syncProfile.JiraProject; }
            set { syncProfile.JiraProject = value; }
        }

        public string TfsUrl => syncProfile.TfsUrl;

        public virtual bool TfsIsCloud => syncProfile.HostedTfs;

        public string TfsUser => syncProfile.TfsUser;

        public string TfsDomain => syncProfile.TfsDomain;

        public string TfsPassword => syncProfile.TfsPassword;

        public string TfsCollection => syncProfile.TfsCollection;

        public string TfsProject => syncProfile.TfsProject;

        public virtual string JiraTfsCustomFieldId
        {
            get { return syncProfile.JiraTfsCustomFieldId; }
            set { syncProfile.JiraTfsCustomFieldId = value; }
        }

        public virtual string TfsCustomFieldNameForIssueKey
        {
            get { return syncProfile.TfsJiraCustomFieldName; }
            set { syncProfile.TfsJiraCustomFieldName = value; }
        }

        public bool TfsUseHistoryToStoreIssueKey
        {
            get { return syncProfile.UseTfsHistory; }
            set { syncProfile.UseTfsHistory = value; }
        }
        
        public virtual List<ItemsLinkingConfiguration> ItemsLinkingConfigurations
        {
            get { return syncProfile.ItemsLinkingConfigurations; }
            set { syncProfile.ItemsLinkingConfigurations = value; }
        }
        
        /// <summary>
        /// FirstOrDefault yields null when nothing matches, and LanguageExt turns null into None.
        /// When several mappings share the Jira field name, the first one wins. Equals is called on
        /// name, so name must not be null.
        /// </summary>
        public Option<FieldMapping> GetFieldMappingForJiraName(string name)
        {
            return syncProfile.FieldMappings.FirstOrDefault(m => name.Equals(m.JiraField));
        }

        /// <summary>
        /// Same lookup as GetFieldMappingForJiraName but keyed on JiraCustomFieldName.
        /// </summary>
        public Option<FieldMapping> GetFieldMappingForJiraCustomFieldName(string name)
        {
            return syncProfile.FieldMappings.FirstOrDefault(m => name.Equals(m.JiraCustomFieldName));
        }

        /// <summary>
        /// The thrown exception carries the offending mapping so callers can report which one is
        /// misconfigured.
        /// </summary>
        private static void VerifyMappingModeIsSetToMapValues(FieldMapping fieldMappingForSubtasks)
        {
            if (fieldMappingForSubtasks.MappingMode != MappingMode.MapValues)
            {
                throw new MappingException("Subtask mapping mode is set to \"Copy value\", please change it to \"Map values\"", fieldMappingForSubtasks);
            }
        }

        /// <summary>
        /// The literal -skip- counts as no default, as does null or an empty string.
        /// </summary>
        private bool IsWorkItemTypeAsDefaulValueSet(FieldMapping fieldMappingForSubtasks)
        {
            return !string.IsNullOrEmpty(fieldMappingForSubtasks.TfsDefaultValue) &&
                   !"-skip-".Equals(fieldMappingForSubtasks.TfsDefaultValue);
        }

        /// <summary>
        /// Hands out the wrapped record itself, so edits made through it show up in this wrapper's
        /// properties.
        /// </summary>
        public SyncProfile YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime()
        {
            return this.syncProfile;
        }

        /// <summary>
        /// Tests the Forward bit alone, so a direction value with both bits set passes both this
        /// check and ShouldSynchronizeToTfs.
        /// </summary>
        public bool ShouldSynchronizeToJira()
        {
            return (syncProfile.SyncDirection & SyncDirection.Forward) == SyncDirection.Forward;
        }

        public bool ShouldSynchronizeToTfs()
        {
            // ReSharper disable once BitwiseOperatorOnEnumWithoutFlags
            return (syncProfile.SyncDirection & SyncDirection.Backward) == SyncDirection.Backward;
        }

        /// <summary>
        /// Bit 1 of the mask; mode 3 enables both link directions, and mode 0 enables neither.
        /// </summary>
        public bool ShouldSynchronizeRemoteLinksToJira()
        {
            return (RemoteLinksMappingMode & 1) != 0;
        }

        public bool ShouldSynchronizeRemoteLinksToTfs()
        {
            return (RemoteLinksMappingMode & 2) != 0;
        }

        /// <summary>
        /// Reads the record directly, using the same bit layout as the remote link checks.
        /// </summary>
        public bool ShouldSynchronizeAttachmentsToJira()
        {
            return (syncProfile.AttachmentMappingMode & 1) != 0;
        }

        public bool ShouldSynchronizeAttachmentsToTfs()
        {
            return (syncProfile.AttachmentMappingMode & 2) != 0;
        }
    }
}
