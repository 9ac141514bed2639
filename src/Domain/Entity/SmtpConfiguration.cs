/*
 * Maps the SMTP settings table, with data-annotation limits that match the column sizes in the
 * schema. It also offers a computed millisecond timeout and a copy method that updates an existing
 * row in place from another instance.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for the SMTP server settings used to mail notifications; a single
    /// row is used.
    /// </summary>
    public class SmtpConfiguration
    {
        public int Id { get; set; }

        [MaxLength(255)]
        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        [Required]
        [MaxLength(500)]
        public string HostName { get; set; }

        /// <summary>
        /// The range is enforced by validation, for example when Entity Framework saves, not by the
        /// setter, so an out-of-range port can sit in memory until then.
        /// </summary>
        [Range(1, 65535)]
        public int Port { get; set; }

        public bool UseSSL { get; set; }

        [MaxLength(500)]
        public string UserName { get; set; }

        [MaxLength(500)]
        public string Password { get; set; }

        [MaxLength(500)]
        public string FromEmailAddress { get; set; }

        [MaxLength(2000)]
        public string ToEmailAddress { get; set; }

        [MaxLength(255)]
        public string EmailSubjectPrefix { get; set; }

        [MaxLength(2000)]
        public string SynchronizerUrl { get; set; }

        /// <summary>
        /// This upper bound keeps TimeoutInMilliseconds from overflowing int: 2147483 s × 1000 =
        /// 2147483000, which is below int.MaxValue (2147483647).
        /// </summary>
        [Range(1, int.MaxValue / 1000)]
        public int TimeoutInSeconds { get; set; }

        /// <summary>
        /// Not stored; it is recomputed from TimeoutInSeconds on every read.
        /// </summary>
        [NotMapped]
        public int TimeoutInMilliseconds => TimeoutInSeconds * 1000;

        /// <summary>
        /// Copies every setting of that configuration except its Id; an empty name keeps the
        /// current one.
        /// </summary>
        public void UpdateWithOtherConfiguration(SmtpConfiguration that)
        {
            if (!string.IsNullOrEmpty(that.Name))
            {
                Name = that.Name;
            }
            // Every remaining field is copied as it stands, including null or empty strings and
            // the password.
            IsEnabled = that.IsEnabled;
            HostName = that.HostName;
            Port = that.Port;
            UseSSL = that.UseSSL;
            UserName = that.UserName;
            Password = that.Password;
            FromEmailAddress = that.FromEmailAddress;
            ToEmailAddress = that.ToEmailAddress;
            EmailSubjectPrefix = that.EmailSubjectPrefix;
            SynchronizerUrl = that.SynchronizerUrl;
            TimeoutInSeconds = that.TimeoutInSeconds;
        }
    }
}
