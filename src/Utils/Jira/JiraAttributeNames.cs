namespace synchronizer.Utils.Jira
{
    /// <summary>
    /// Names of user attributes in Jira representation.
    /// Use all uppercase language constructs.
    ///
    /// Do not use anonymous strings and dont use nameof() functions in
    /// conditional statements as it can lead to unexpected outputs.
    /// </summary>
    public static class JiraAttributeNames
    {
        /// <summary>
        /// These match the JSON field names of a user object, so they must not be renamed.
        /// </summary>
        public const string JIRA_DISPLAY_NAME = "displayName";
        public const string JIRA_EMAIL_ADDRESS = "emailAddress";
        public const string JIRA_USER_ACCOUNT_ID = "accountId";
        public const string JIRA_USER_NAME = "name";
    }
}
