using System.ComponentModel.DataAnnotations;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for one application-wide setting, stored as a key/value row and
    /// found by its key.
    /// </summary>
    public class ApplicationSetting
    {
        [Key]
        [MaxLength(255)]
        public string Key { get; set; }

        [MaxLength(4000)]
        public string Value { get; set; }

        public ApplicationSetting()
        {
        }

        public ApplicationSetting(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
