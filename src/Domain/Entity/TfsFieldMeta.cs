using System.Collections.Generic;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Metadata of one TFS work item field as shown when a field mapping is configured.
    /// AllowedValues is null when the field takes any value.
    /// </summary>
    public class TfsFieldMeta
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public bool IsUserNameField { get; set; }

        public IList<ValueWithLabel> AllowedValues { get; set; }

        public IList<ValueWithLabel> AllowedDefaultValuesWithLabels { get; set; }
    }
}
