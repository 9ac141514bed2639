using System.ComponentModel.DataAnnotations;
using synchronizer.Models.Export;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for one Jira value to TFS value pair of a field mapping. When
    /// several pairs share a value, the one marked IsDefault is used for that shared value.
    /// </summary>
    [ExportAs(typeof(IValueMappingExport))]
    public class ValueMapping : IValueMappingExport
    {
        public int Id { get; set; }

        [MaxLength(4000)]
        public string JiraValue { get; set; }

        [MaxLength(4000)]
        public string TfsValue { get; set; }

        public bool IsDefault { get; set; }

        public ValueMapping()
        {
        }

        /// <summary>
        /// Copies the values and the default flag of that pair under the given id.
        /// </summary>
        public ValueMapping(int id, ValueMapping that)
        {
            Id = id;
            JiraValue = that.JiraValue;
            TfsValue = that.TfsValue;
            IsDefault = that.IsDefault;
        }
    }
}
