/*
 * Database-mapped configuration that pairs Jira link types, stored as integer ids, with TFS link
 * type names. Each mapping can mark the link direction as inverted, and it belongs to its
 * configuration through the ItemsLinkingConfig_Id column.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace synchronizer.Domain.Entity
{
    [Table("ItemsLinkingConfigs")]
    public class ItemsLinkingConfiguration
    {

        public int Id { get; set; }

        public virtual List<ItemsLinkTypesMapping> LinkTypesMappings { get; set; }

        public ItemsLinkingConfiguration()
        {
        }
    }

    [DataContract]
    public class ItemsLinkTypesMapping
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int JiraLinkType { get; set; }

        [DataMember]
        [MaxLength(200)]
        public string TfsLinkType { get; set; }

        [DataMember]
        public bool IsLinkDirectionInverted { get; set; }
        
        [Column("ItemsLinkingConfig_Id")]
        public int ItemsLinkingConfigurationId { get; set; }
        
        public override string ToString()
        {
            // For example, JiraLinkType 3, TfsLinkType "Related" and an inverted direction give
            // "ItemsLinkTypesMapping[(3)<=x=>(Related)]".
            var directionType = IsLinkDirectionInverted ? "<=x=>" : "<===>";
            return $"ItemsLinkTypesMapping[({JiraLinkType}){directionType}({TfsLinkType})]";
        }
    }
}
