/*
 * Chooses the caster that converts one JIRA field value, separately for reading from JIRA and for
 * writing to it. The sprint flag is checked first. When reading, user-name fields and the mapping
 * mode are checked next. The JIRA schema type decides the rest, and for an array field its item
 * type is used. Writers for array fields wrap a per-item caster in a JiraArrayCaster. Unsupported
 * types throw rather than fall back to a default caster.
 */
using System;
using System.Web.Mvc;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Services;
using synchronizer.Mapping;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    class JiraCasterFactory
    {
        /// <summary>
        /// Resolved once in the constructor and passed to every JiraUserCaster this factory
        /// creates.
        /// </summary>
        private readonly JiraUsersProvider jiraUsersProvider;

        public JiraCasterFactory()
        {
            // Uses the MVC DependencyResolver, so a resolver must be registered before this runs.
            // The 'as' cast leaves the field null if the service is missing or has another type.
            jiraUsersProvider = DependencyResolver.Current.GetService(
              typeof(JiraUsersProvider)) as JiraUsersProvider;
        }

        public JiraCaster GetFromJiraCaster(JiraFieldMeta fieldMeta, FieldMapping mapping, ITfsService tfsService) 
        {
            if (fieldMeta.IsSprintField)
            {
                return new JiraSprintCaster();
            }

            // A user-name field only gets the user caster in mapping modes 1 and 5. In any other
            // mode it falls through to the type switch, where "user" is read as a plain string.
            if (fieldMeta.UserNameField)
            {
                if ((mapping.MappingMode == 1) || (mapping.MappingMode == 5))
                {
                    return new JiraUserCaster(jiraUsersProvider, tfsService);
                }
            }

            // For an array field the item type decides the caster, so an array of "version" items
            // is read the same way as a single version.
            var finalFieldtype = fieldMeta.Type.Equals("array") ? fieldMeta.ArrayItemsType : fieldMeta.Type;
            // Reading accepts "any" and "cascadingselect", which both write switches below reject.
            // It has no "unknown" case, so such fields fail here with a MappingException.
            return finalFieldtype switch
            {
                "string" or "String" 
                or "option" or "any" or "user" or "version"
                or "priority" or "group"
                or "project" or "component" or "cascadingselect" =>
                    new JiraStringCaster(),
                "number" => fieldMeta.IsTimeTracking
                    ? new JiraTimeTrackingCaster()
                    : new JiraNumberCaster(),
                "date" => new JiraDateCaster(),
                "datetime" => new JiraDateTimeCaster(),
                _ => throw new MappingException($"JIRA {finalFieldtype} field type value read is not yet supported", mapping),
            };
        }

        public JiraCaster GetToJiraCaster(JiraFieldMeta fieldMeta, FieldMapping mapping, ITfsService tfsService)
        {
            if (fieldMeta.IsSprintField)
            {
                return new JiraSprintCaster();
            }

            // The write side does not look at UserNameField or the mapping mode. Every "user" type
            // gets the user caster, which switches on the mode itself.
            var finalFieldtype = fieldMeta.Type.Equals("array") ? fieldMeta.ArrayItemsType : fieldMeta.Type;
            if (fieldMeta.Type.Equals("array"))
            {
                // Each delegate builds a fresh item caster on every call and captures mapping,
                // fieldMeta and tfsService from this call.
                return finalFieldtype switch
                {
                    "user" => new JiraArrayCaster((sync, val) =>
                      new JiraUserCaster(jiraUsersProvider, tfsService).IntermediateValueToJiraValue(sync, val, mapping, fieldMeta)),
                    "string" or "String"
                    or "option" or "version"
                    or "priority" or "group"
                    or "project" or "component" => new JiraArrayCaster((sync, val) =>
                      new JiraStringCaster().IntermediateValueToJiraValue(sync, val, mapping, fieldMeta)),
                    "number" => fieldMeta.IsTimeTracking
                        ? new JiraArrayCaster((sync, val) =>
                          new JiraTimeTrackingCaster().IntermediateValueToJiraValue(sync, val, mapping, fieldMeta))
                        : new JiraArrayCaster((sync, val) =>
                          new JiraNumberCaster().IntermediateValueToJiraValue(sync, val, mapping, fieldMeta)),
                    "date" => new JiraArrayCaster((sync, val) =>
                      new JiraDateCaster().IntermediateValueToJiraValue(sync, val, mapping, fieldMeta)),
                    "datetime" => new JiraArrayCaster((sync, val) =>
                      new JiraDateTimeCaster().IntermediateValueToJiraValue(sync, val, mapping, fieldMeta)),
                    "unknown" => new JiraUnknownArrayCaster(),
                    _ => throw new Exception($"JIRA {finalFieldtype} field type value write is not yet supported")
                };
            }
            // Single-valued fields use the same type list as the array branch. Unsupported types
            // raise a plain Exception rather than a MappingException, and DefaultJiraValueCaster
            // does not wrap it because it selects the caster outside its try block.
            return finalFieldtype switch
            {
                "user" => new JiraUserCaster(jiraUsersProvider, tfsService),
                "string" or "String"
                or "option" or "version"
                or "priority" or "group"
                or "project" or "component" =>
                    new JiraStringCaster(),
                "number" => fieldMeta.IsTimeTracking
                    ? new JiraTimeTrackingCaster()
                    : new JiraNumberCaster(),
                "date" => new JiraDateCaster(),
                "datetime" => new JiraDateTimeCaster(),
                "unknown" => new JiraUnknownCaster(),
                _ => throw new Exception($"JIRA {finalFieldtype} field type value write is not yet supported")
            };
        }
    }
}
