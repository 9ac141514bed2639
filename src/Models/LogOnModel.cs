/*
 * Holds the sign-in form fields; only the user name is required.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace synchronizer.Models
{
    public class LogOnModel
    {
        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Display(Name = "Domain")]
        public string Domain { get; set; }

        /// <summary>
        /// AllowHtml lets the password contain markup characters that MVC request validation would
        /// otherwise reject.
        /// </summary>
        [AllowHtml]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember me")]
        public bool RememberMe { get; set; }
    }
}
