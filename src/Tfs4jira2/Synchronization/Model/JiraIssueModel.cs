/*
 * Wraps one Jira issue's JSON, including fields and renderedFields, and tracks pending changes to
 * it. The parent is read lazily from the subtask parent, the epic-link field or a hierarchy-type
 * issue link, and then cached. SetNewParent compares the new parent with the cached one. On a
 * change it queues removal of existing hierarchy links, clears the epic-link field, and then
 * either sets the epic link or queues a new parent link. Link changes accumulate in IssueLinks,
 * and the epic-link value lives in an IssueField that remembers its original value. The epic-link
 * and epic-name field ids come from the context's field metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using LanguageExt;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Jira.Models;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Models.Tfs;
using synchronizer.Tfs4jira2.Synchronization.Caster;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class JiraIssueModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraIssueModel));

        private SynchronizationContext synchronizationContext;
        private JToken issueSourceJToken;

        /// <summary>
        /// The nullable wrapper distinguishes two states: null means not yet read from the JSON,
        /// while None means read and no parent found.
        /// </summary>
        private Option<string>? parentIssueKey;
        
        public readonly string IssueKey;
        public readonly JiraIssueLinks IssueLinks;
        public IRemoteLinkCollection RemoteLinkCollection;
        public readonly IssueField<Option<string>> EpicLink;

        /// <summary>
        /// Re-parsed from the JSON on every read.
        /// </summary>
        public IEnumerable<JiraAttachment> Attachments => GetAttachments();

        /// <summary>
        /// Leaves the context, the JSON and IssueKey unset; members that read the context or the
        /// JSON need the other constructor.
        /// </summary>
        public JiraIssueModel()
        {
            IssueLinks = new JiraIssueLinks();
            RemoteLinkCollection = new JiraRemoteLinkCollection();
            EpicLink = new IssueField<Option<string>>(Option<string>.None);
        }

        public JiraIssueModel(SynchronizationContext synchronizationContext, JToken issueJToken)
        {
            this.synchronizationContext = synchronizationContext;
            issueSourceJToken = issueJToken;
            IssueKey = issueJToken["key"].Value<string>();
            IssueLinks = new JiraIssueLinks();
            RemoteLinkCollection = new JiraRemoteLinkCollection();
            // The original value is whatever the epic-link field holds now, so IsDirty turns true
            // only after SetEpicLinkField changes it.
            EpicLink = new IssueField<Option<string>>(GetParentFromEpicLink(issueSourceJToken));
        }

        public override string ToString()
        {
            return $"{IssueKey}";
        }
        
        /// <summary>
        /// Tracks a value against its last committed value; Commit makes the current value the new
        /// baseline.
        /// </summary>
        public class IssueField<T>
        {
            public T Value;
            public T OriginalValue { get; private set; }

            public IssueField(T value)
            {
                OriginalValue = value;
                Value = value;
            }

            public bool IsDirty()
            {
                return !AreValuesEqual();
            }

            public void Commit()
            {
                OriginalValue = Value;
            }

            private bool AreValuesEqual()
            {
                // A null original is handled separately because Equals cannot be called on it; for
                // value types such as Option, this branch is never taken.
                if (OriginalValue == null)
                {
                    return Value == null;
                }

                return OriginalValue.Equals(Value);
            }
        }

        /// <summary>
        /// A call with the current parent does nothing; GetParentIssueKey reads it from the JSON
        /// when it is not yet cached. A new parent goes through the full rebuild below.
        /// </summary>
        public virtual void SetNewParent(Option<JiraIssueModel> parentIssueModel)
        {
            // None when no parent is given, so calling with None on an issue that has no parent
            // returns early.
            var newParentIssueKey = parentIssueModel.Map(parentModel => parentModel.IssueKey);

            if (newParentIssueKey.Equals(GetParentIssueKey()))
            {
                return;
            }
            
            Log.Debug($"Setting Jira issue's {IssueKey} parent to: {newParentIssueKey}");
            
            // Existing hierarchy links and the epic link are cleared first, so the queued changes
            // leave only the new parent.
            RemoveAllParentLinks();
            ClearEpicLinkField();

            parentIssueModel.IfSome(parentModel =>
            {
                // An epic parent goes into the epic-link field only when the profile enables epic
                // links; otherwise the parent becomes a hierarchy issue link.
                if (synchronizationContext.SynchronizationProfile.HierarchyUseEpicLinks && parentModel.IsEpic())
                {
                    SetEpicLinkField(parentModel.IssueKey);
                }
                else
                {
                    AddParentLink(parentModel.IssueKey);
                }
            });
            
            // Caches the new parent, so a repeat call with the same parent returns early without
            // queuing the same changes again.
            parentIssueKey = newParentIssueKey;
        }

        public JToken GetCommentsAsJToken()
        {
            // Expects renderedFields in the JSON; if a level is missing, the chained indexing
            // throws.
            return issueSourceJToken["renderedFields"]["comment"]["comments"];
        }

        public virtual Option<string> GetParentIssueKey()
        {
            if (!parentIssueKey.HasValue)
            {
                parentIssueKey = GetParent(issueSourceJToken);
            }
            
            return parentIssueKey.Value;
        }
        
        public void ClearEpicLinkField()
        {
            SetEpicLinkField(null);
        }
        
        public void SetEpicLinkField(string parentIssueKey)
        {
            EpicLink.Value = parentIssueKey;
        }

        public void AddParentLink(string parentIssueKey)
        {
            // A type id of 0 means no hierarchy link type is configured, so no link is queued.
            if (synchronizationContext.SynchronizationProfile.HierarchyJiraLinkType == 0)
            {
                Log.Debug($"Skipping adding Jira issue {IssueKey} parent link, because Jira link type is not configured in Hierarchy mapping");
                return;
            }

            // The parent is the first issue key and this issue the second; an inverted hierarchy
            // profile swaps them.
            var link = new JiraIssueLink(0, parentIssueKey, IssueKey,
                synchronizationContext.SynchronizationProfile.HierarchyJiraLinkType);

            if (synchronizationContext.SynchronizationProfile.HierarchyJiraLinkIsInverted)
            {
                link = new JiraIssueLink(0, IssueKey, parentIssueKey,
                    synchronizationContext.SynchronizationProfile.HierarchyJiraLinkType);
            }

            IssueLinks.Add(link);
        }

        public void RemoveAllParentLinks()
        {
            var invert = synchronizationContext.SynchronizationProfile.HierarchyJiraLinkIsInverted;
            var tfsToJira = JiraLinksCaster.LinkDirectionFilter.TfsToJira;
            var jiraToTfs = JiraLinksCaster.LinkDirectionFilter.JiraToTfs;
            
            // Only hierarchy-type links in the parent-facing direction are read from the issue's
            // JSON; the filter flips with the profile's inversion setting.
            var parentsToRemove = new JiraLinksCaster(synchronizationContext.SynchronizationProfile)
                .GetIssueLinksOfType(issueSourceJToken, synchronizationContext.SynchronizationProfile.HierarchyJiraLinkType,
                    invert ?  tfsToJira : jiraToTfs);
            
            foreach (var parentToRemove in parentsToRemove)
            {
                IssueLinks.Remove(parentToRemove);
            }
        }

        public bool IsEpic()
        {
            return HasEpicName(issueSourceJToken);
        }

        public bool IsSubtask()
        {
            return issueSourceJToken["fields"]["issuetype"]["subtask"].Value<bool>();
        }

        public Option<string> GetEpicLinkFieldId()
        {
            // If no field is flagged as the epic-link field, FirstOrDefault yields the default
            // pair, whose Key is null.
            return synchronizationContext.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicLinkField).Key;
        }
        
        private Option<string> GetParent(JToken issueJToken)
        {
            // A subtask's parent takes precedence. The epic link is consulted only when the
            // profile enables it and the link is present. Hierarchy links are the fallback.
            if (IsSubtask())
            {
                return GetParentOfSubtask(issueJToken);
            }

            if (synchronizationContext.SynchronizationProfile.HierarchyUseEpicLinks)
            {
                var epicLink = GetParentFromEpicLink(issueJToken);
                if (epicLink.IsSome)
                {
                    return epicLink;
                }
            }

            return GetParentFromLinks(issueJToken);
        }

        private Option<string> GetParentOfSubtask(JToken issueJToken)
        {
            // The ?. stops at a missing parent object, so a subtask without one yields a null key.
            return issueJToken["fields"]["parent"]?["key"].Value<string>();
        }
        
        private Option<string> GetParentFromEpicLink(JToken issueJToken)
        {
            return GetEpicLinkFieldId().Bind(epicLinkFieldId =>
                (issueJToken["fields"][epicLinkFieldId]?.Value<string>()).ToOptionIfNotEmpty());
        }

        private Option<string> GetParentFromLinks(JToken issueJToken)
        {
            var expectedIssueLinkTypeId = synchronizationContext.SynchronizationProfile.HierarchyJiraLinkType;
            // With inverted hierarchy links, the parent sits on the outward side of this issue's
            // links; otherwise it is on the inward side.
            var issueLinkTypePath = synchronizationContext.SynchronizationProfile.HierarchyJiraLinkIsInverted ? "outwardIssue" : "inwardIssue";
            var issuelinks = issueJToken["fields"]["issuelinks"];

            if (issuelinks == null)
            {
                return Option<string>.None;
            }
            
            var parentIssueKeys = issuelinks
                .Where(linkJToken => linkJToken["type"]["id"].Value<int>() == expectedIssueLinkTypeId && linkJToken[issueLinkTypePath] != null)
                .Select(linkJToken => linkJToken[issueLinkTypePath]["key"].Value<string>())
                .ToList();

            // More than one matching parent link is an error rather than a choice; for example,
            // two hierarchy-type links with an inwardIssue throw.
            if (parentIssueKeys.Count > 1)
            {
                throw new SynchronizationException(
                    $"Jira issue {issueJToken["key"]} has linked more than one parent issue");
            }
            
            return parentIssueKeys.FirstOrDefault();
        }

        private Option<string> GetEpicNameFieldId()
        {
            return synchronizationContext.FieldsMetadata.FirstOrDefault(keyValueFieldMeta => keyValueFieldMeta.Value.IsEpicNameField).Key;
        }

        private bool HasEpicName(JToken issueJToken)
        {
            var epicNameFieldId = GetEpicNameFieldId();

            // An issue is an epic when the metadata has an epic-name field and the issue holds a
            // non-null value in it; with no such field, no issue is an epic.
            return epicNameFieldId.Match(id => issueJToken["fields"][id]?.Value<string>() != null, () => false);
        }
        
        private List<JiraAttachment> GetAttachments()
        {
            var list = new List<JiraAttachment>();
            // If the JSON has no attachment array, an empty list is returned.
            var attachments = issueSourceJToken["fields"]["attachment"];
            if (attachments != null)
            {
                list.AddRange(attachments.Select(attachment =>
                    new JiraAttachment(
                        attachment["content"].Value<string>(), 
                        attachment["size"].Value<int>(), 
                        attachment["filename"].Value<string>()
                        )
                    ));
            }
            return list;
        }
    }
}
