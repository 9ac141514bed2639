/*
 * Converts JIRA user fields to TFS identities and back, with the behaviour chosen by the mapping
 * mode. In mode 1, users are matched through TfsIdentityCaster and the TFS users source: by email
 * when OnDemandJira is set, by login name otherwise. In mode 5 only the display name is read, and
 * writing is refused. Cloud writes look up the identity's email through JiraUsersProvider and send
 * the account id. Every written value goes through the field's allowed-value constraint and is
 * written as a plain value or a compound object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using log4net;
using synchronizer.Models;
using synchronizer.Models.Tfs;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Mapping;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Services;
using Newtonsoft.Json;
using LanguageExt;
using synchronizer.Helpers;
using static LanguageExt.Prelude;
using LanguageExt.UnsafeValueAccess;
using synchronizer.Extensions;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraUserCaster : JiraCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));
        /// <summary>
        /// Comes from the factory and is used only for the Cloud lookup by email.
        /// </summary>
        private readonly JiraUsersProvider jiraUsersProvider;
        /// <summary>
        /// Passed to TfsIdentityCaster when reading in mode 1.
        /// </summary>
        private readonly ITfsService tfsService;

        public JiraUserCaster(JiraUsersProvider jiraUsersProvider, ITfsService tfsService)
        {
            this.jiraUsersProvider = jiraUsersProvider;
            this.tfsService = tfsService;
        }

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // Only reading checks the user-name flag. Writing does not.
            if (!fieldMeta.UserNameField)
            {
                throw new MappingException("This is not an user field, wrong mapping configured.", mapping);
            }

            switch (mapping.MappingMode)
            {
                case 1:
                    ITfsUsersSynchronizationSource tfsUsersSource = context.TfsConnector.GetUsersSource();
                    List<string> strList;
                    TfsUserIdentity tfsUserIdentity;
                    // Cloud fields are read as emails and server fields as login names. The
                    // identity may come back null, which the log below reports as "<null>".
                    if (context.SyncProfile.OnDemandJira)
                    {
                        strList = JiraValues.ExtractEmailListFromJiraValue(jiraValue.Value, fieldMeta);
                        tfsUserIdentity = TfsIdentityCaster.GetTfsUserIdentityFromEmailAddress(context.SyncProfile, tfsService, tfsUsersSource, strList);
                    }
                    else
                    {
                        strList = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);
                        tfsUserIdentity = TfsIdentityCaster.GetTfsUserIdentityFromLoginName(context.SyncProfile, tfsService, tfsUsersSource, strList);
                    }
                    Log.Debug("JiraValueToIntermediateValue: attempted to convert user field from " +
                        $"\"{(strList.IsNullOrEmpty() ? "<empty>" : strList[0])}\" to TFS user identity. Received " +
                        $"\"{(tfsUserIdentity == null ? "<null>" : tfsUserIdentity.UniqueName)}\"");
                    // This intermediate value carries the identity object rather than a list of
                    // strings.
                    return new IntermediateFieldValue(tfsUserIdentity);
                case 5:
                    // Takes the displayName string from a user JSON object. A token with no child
                    // values gives null.
                    return new IntermediateFieldValue(jiraValue.Value.HasValues ? jiraValue.Value["displayName"]?.Value<string>() : null);
                default:
                    throw new MappingException("Wrong mapping mode configured for user field.", mapping);
            }
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            switch (mapping.MappingMode)
            {
                case 1:
                    if (syncProfile.OnDemandJira)
                    {
                        return IntermediateValueToJiraCloud(syncProfile, value, fieldMeta);
                    }
                    else
                    {
                        return IntermediateValueToJiraServer(syncProfile, value, fieldMeta);
                    }
                case 5:
                    throw new NotImplementedException("Setting user in Jira by DisplayName is not available");
                default:
                    // Modes other than 1 and 5 send the raw value unchanged, apart from the
                    // constraint check and compound wrapping.
                    return ConvertUserStringToJiraValue(value.RawValue, fieldMeta);
            }
        }

        private JToken IntermediateValueToJiraCloud(SyncProfile syncProfile, IntermediateFieldValue value, JiraFieldMeta fieldMeta)
        {
            // With no identity the field is written as null.
            if (value.TfsUserIdentity == null)
            {
                return ConvertUserStringToJiraValue(null, fieldMeta);
            }
            else
            {
                string email = value.TfsUserIdentity.Email;

                // The lookup is keyed by the identity's email and uses a SynchronizationProfile
                // built from the sync profile.
                Option<JiraUserInfo> jiraEmailFoundUser = jiraUsersProvider.GetUserForProfileByEmail(new SynchronizationProfile(syncProfile), email);
                AssertJiraUserInfoHasAccountId(jiraEmailFoundUser);
                // The assertion above throws unless both Options hold values, so these unwraps
                // only run with a found user that has an account id.
                string accountId = jiraEmailFoundUser.ValueUnsafe().AccountId.ValueUnsafe();

                Log.Debug("IntermediateValueToJiraCloud: attempted to convert intermediate value from " +
                $"\"{(value.TfsUserIdentity != null ? value.TfsUserIdentity.UniqueName : "<null>")}\" to JIRA value. Received " +
                $"\"{accountId}\"");
                return ConvertUserStringToJiraValue(accountId, fieldMeta);
            }
        }

        private void AssertJiraUserInfoHasAccountId(Option<JiraUserInfo> jiraUserInfo)
        {
            // None throws because the email is unknown in Jira Cloud. Some without an AccountId
            // throws because the account id is missing.
            jiraUserInfo.Some(jui =>
                jui.AccountId.IfNone(() => { throw new MappingException("User by email found but without account id"); }))
                .None(() => { throw new MappingException("TFS user mail does not exists in Jira Cloud mail database (or user has it hidden)"); });
        }

        private JToken IntermediateValueToJiraServer(SyncProfile syncProfile, IntermediateFieldValue value, JiraFieldMeta fieldMeta)
        {
            // The login is worked out from the identity, and the Value list is passed as well. A
            // null result is logged and written as null.
            string str = TfsIdentityCaster.GetUserLoginFromTfsIdentity(syncProfile, value.TfsUserIdentity, value.Value);
            Log.Debug("IntermediateValueToJiraServer: attempted to convert intermediate value from " +
                $"\"{(value.TfsUserIdentity != null ? value.TfsUserIdentity.UniqueName : "<null>")}\" to JIRA value. Received " +
                $"\"{(str ?? "<null>")}\"");
            return ConvertUserStringToJiraValue(str, fieldMeta);
        }

        private JToken ConvertUserStringToJiraValue(string value, JiraFieldMeta fieldMeta)
        {
            // The constraint sees the final string, including null when no user was resolved.
            fieldMeta.AllowedValueConstraint().Check(value);

            if (fieldMeta.HasCompoundValue)
            {
                return new JObject(
                    new JProperty(fieldMeta.CompoundValueAttributeName, value)
                    );
            }
            else
            {
                return new JValue(value);
            }
        }
    }
}
