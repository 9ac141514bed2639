namespace synchronizer.Resources
{
    /// <summary>
    /// Messages shown to the user when a Jira request made from the configuration screens is
    /// refused.
    /// </summary>
    public static class Errors
    {
        public static string JiraUnauthorised
        {
            get { return "Jira refused the credentials (401 Unauthorized). Please check the Jira user name and password."; }
        }

        public static string JiraForbidden
        {
            get { return "Jira denied access (403 Forbidden). Please check that the Jira user has the permissions needed, or log in to Jira in a browser if a CAPTCHA is required."; }
        }
    }
}
