using System.ComponentModel.DataAnnotations;
using synchronizer.Models.Export;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for one filter of a sync profile: items of the given side (Type)
    /// are synchronized only when the field compares to FieldValue as Operator says.
    /// </summary>
    [ExportAs(typeof(ISynchronizationFilterExport))]
    public class SynchronizationFilter : ISynchronizationFilterExport
    {
        public int Id { get; set; }

        [MaxLength(500)]
        public string FieldName { get; set; }

        [MaxLength(500)]
        public string FieldId { get; set; }

        [MaxLength(4000)]
        public string FieldValue { get; set; }

        public FilterType Type { get; set; }

        public FilterOperator Operator { get; set; }

        /// <summary>
        /// Copies every setting of that filter except its Id.
        /// </summary>
        public void Merge(SynchronizationFilter that)
        {
            FieldName = that.FieldName;
            FieldId = that.FieldId;
            FieldValue = that.FieldValue;
            Type = that.Type;
            Operator = that.Operator;
        }
    }
}
