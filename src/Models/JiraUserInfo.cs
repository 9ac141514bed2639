using System;
using NodaTime;

namespace synchronizer.Models {
	public class JiraUserInfo {
	    /// <summary>Optional user name, which uniquely identifies a JIRA user.</summary>
	    public readonly LanguageExt.Option<string> UserName;

	    /// <summary>Optional account id, which uniquely identifies a JIRA user.</summary>
	    public readonly LanguageExt.Option<string> AccountId;

	    /// <summary>Optional full name of the JIRA user.</summary>
	    public readonly LanguageExt.Option<string> DisplayName;

		/// <summary>Optional email address associated with the JIRA user.</summary>
		public readonly LanguageExt.Option<string> Email;

        /// <summary>
        /// Optional account type text, None when not supplied.
        /// </summary>
        public readonly LanguageExt.Option<string> AccountType;

		/// <summary>Optional time zone information associated with the JIRA user.</summary>
		public readonly LanguageExt.Option<DateTimeZone> TimeZone;

		/// <summary>
		/// Values are stored as given, with None marking data that was not supplied. The fields
		/// cannot change after construction.
		/// </summary>
		public JiraUserInfo(LanguageExt.Option<string> userName,
			LanguageExt.Option<string> accountId,
			LanguageExt.Option<string> displayName,
			LanguageExt.Option<string> email,
            LanguageExt.Option<string> accountType,
			LanguageExt.Option<DateTimeZone> timeZone) {
			UserName = userName;
			AccountId = accountId;
			DisplayName = displayName;
			Email = email;
			TimeZone = timeZone;
			AccountType = accountType;
		}
	}
}
