/*
 * Logs users in by checking their Windows credentials. It then decides admin status by reading the
 * administrators file on every call and comparing each trimmed line with the user's qualified and
 * bare names. Only ValidateUserAndCheckIfAdmin and ValidateUser do real work. Account-management
 * members throw ProviderException, lookups return null or empty collections with zero totals, and
 * the policy properties report no requirements.
 */
using System;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Web.Security;

namespace synchronizer.Security.MembershipProviders
{
    /// <summary>
    /// Checks the credentials of a Windows account and lets in, as administrators, the accounts
    /// listed one per line ("DOMAIN\user" or "user") in App_Data/administrators.txt.
    /// </summary>
    public class AdministratorsMembershipProvider : MembershipProvider, IUserValidator
    {
        public const string AdministratorsFileName = "administrators.txt";

        private static string AdministratorsFile
        {
            // Resolved against the application base directory and never cached, so edits to the
            // file take effect on the next login without a restart.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", AdministratorsFileName); }
        }

        public bool ValidateUserAndCheckIfAdmin(string userName, string domain, string password, out bool isAdmin)
        {
            // Set before any check, so every early return reports the user as non-admin.
            isAdmin = false;
            // An empty user name fails here, before WindowsAccounts.Validate is ever called.
            if (string.IsNullOrEmpty(userName) || !WindowsAccounts.Validate(domain, userName, password))
            {
                return false;
            }

            var qualifiedName = string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName;
            isAdmin = File.Exists(AdministratorsFile) && File.ReadAllLines(AdministratorsFile)
                .Select(line => line.Trim())
                .Any(line => string.Equals(line, qualifiedName, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(line, userName, StringComparison.OrdinalIgnoreCase));
            // True means only that the credentials are valid, whether or not the user is an admin.
            return true;
        }

        public string GetHelpText()
        {
            return "Only the Windows accounts listed, one per line, in " + AdministratorsFile + " may log in.";
        }

        public override bool ValidateUser(string username, string password)
        {
            return ValidateUserAndCheckIfAdmin(username, null, password, out _);
        }

        public override string ApplicationName { get; set; }
        public override bool EnablePasswordRetrieval => false;
        public override bool EnablePasswordReset => false;
        public override bool RequiresQuestionAndAnswer => false;
        public override int MaxInvalidPasswordAttempts => 0;
        public override int PasswordAttemptWindow => 0;
        public override bool RequiresUniqueEmail => false;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Clear;
        public override int MinRequiredPasswordLength => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override string PasswordStrengthRegularExpression => null;

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new ProviderException("Accounts are managed by Windows");
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new ProviderException("Accounts are managed by Windows");
        public override string GetPassword(string username, string answer) => throw new ProviderException("Accounts are managed by Windows");
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new ProviderException("Accounts are managed by Windows");
        public override string ResetPassword(string username, string answer) => throw new ProviderException("Accounts are managed by Windows");
        public override void UpdateUser(MembershipUser user) => throw new ProviderException("Accounts are managed by Windows");
        public override bool UnlockUser(string userName) => throw new ProviderException("Accounts are managed by Windows");
        /// <summary>
        /// This provider creates no MembershipUser objects, so both overloads return null instead
        /// of throwing.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => null;
        public override MembershipUser GetUser(string username, bool userIsOnline) => null;
        public override string GetUserNameByEmail(string email) => null;
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new ProviderException("Accounts are managed by Windows");
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { totalRecords = 0; return new MembershipUserCollection(); }
        public override int GetNumberOfUsersOnline() => 0;
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { totalRecords = 0; return new MembershipUserCollection(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { totalRecords = 0; return new MembershipUserCollection(); }
    }
}
