/*
 * Builds JiraUserInfo from Jira user JSON, given either as a string or as a parsed object. Each
 * text property becomes None when its key is absent, because a null string converts to None. The
 * time zone is looked up in the tz database.
 */
using System;
using Newtonsoft.Json.Linq;
using LanguageExt;
using NodaTime;
using NodaTime.TimeZones;

namespace synchronizer.Models {
	public class JiraUserInfoFactory  {
		public static JiraUserInfo FromJsonString(string json) =>
			FromJObject(JObject.Parse(json));

		public static JiraUserInfo FromJObject(JObject jiraUserJObject) {
			if (jiraUserJObject == null)
				throw new ArgumentNullException($"{nameof(jiraUserJObject)} argument cannot be null");

			// A key that is present with a JSON null value also yields None.
			Option<string> userName =
				jiraUserJObject["name"]?.Value<string>();

			Option<string> accountId =
				jiraUserJObject["accountId"]?.Value<string>();

			Option<string> displayName =
				jiraUserJObject["displayName"]?.Value<string>();
			Option<string> email =
				jiraUserJObject["emailAddress"]?.Value<string>();
            Option<string> accountType =
				jiraUserJObject["accountType"]?.Value<string>();
			return new JiraUserInfo(userName, accountId,
				displayName, email, accountType, GetTimeZone(jiraUserJObject));
		}

		private static Option<DateTimeZone> GetTimeZone(JObject jiraUserJObject)
		{
			string timeZoneId = jiraUserJObject["timeZone"]?.Value<string>();
			// A missing or empty timeZone gives None. A non-empty id that the database does not
			// know throws instead of falling back.
			if (string.IsNullOrEmpty(timeZoneId))
				return Option<DateTimeZone>.None;

			DateTimeZone zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId);
			if (zone == null)
				throw new DateTimeZoneNotFoundException($"Unknown time zone: '{timeZoneId}'");
			return zone;
		}
	}
}
