/*
 * Validates a user's credentials through its return value, reports admin status through an out
 * parameter, and supplies help text.
 */
namespace synchronizer.Security.MembershipProviders
{
    public interface IUserValidator
    {
        bool ValidateUserAndCheckIfAdmin(string userName, string domain, string password, out bool isAdmin);
        string GetHelpText();
    }
}
