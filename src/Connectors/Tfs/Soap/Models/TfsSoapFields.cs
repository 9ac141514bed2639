/*
 * Gives field access by name over a TFS FieldCollection. Every member except Contains goes through
 * ProvideFieldByName, so an unknown name throws FieldDefinitionNotExistException instead of
 * returning null.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapFields : IFields
    {
        private readonly FieldCollection fieldCollection;

        /// <summary>
        /// Reads and writes the field's Value directly, so a set changes the wrapped field itself.
        /// </summary>
        public object this[string fieldName]
        {
            get => this.ProvideFieldByName(fieldName).Value;
            set => this.ProvideFieldByName(fieldName).Value = value;
        }

        public TfsSoapFields(FieldCollection fieldCollection)
        {
            this.fieldCollection = fieldCollection;
        }

        public bool AllowedValuesContain(string fieldName, string fieldValue)
        {
            return this.ProvideFieldByName(fieldName).AllowedValues.Contains(fieldValue);
        }

        /// <summary>
        /// Unlike the other members, this checks the collection directly and never throws for an
        /// unknown name.
        /// </summary>
        public bool Contains(string fieldName)
        {
            return fieldCollection.Contains(fieldName);
        }

        public string ReferenceName(string fieldName)
        {
            return this.ProvideFieldByName(fieldName).ReferenceName;
        }

        /// <summary>
        /// Uses ValueWithServerDefault, the value the field takes with the server-side default
        /// applied.
        /// </summary>
        public object DefaultValue(string fieldName)
        {
            return this.ProvideFieldByName(fieldName).ValueWithServerDefault;
        }

        public bool HasAllowedValues(string fieldName)
        {
            return this.ProvideFieldByName(fieldName).AllowedValues.Count > 0;
        }

        /// <summary>
        /// A lookup that does not give a Field, including a null result, is turned into
        /// FieldDefinitionNotExistException with the name in the message.
        /// </summary>
        private Field ProvideFieldByName(string fieldName)
        {
            var field = this.fieldCollection[fieldName] as Field;
            if (field == null)
            {
                throw new FieldDefinitionNotExistException($"Field named '{fieldName}' does not exist.");
            }

            return field;
        }
    }
}
