/*
 * Records the outcome of a license fetch: validity, an evaluation flag, an error kind with a
 * message, and the local time of the fetch. Any error other than NoError forces IsLicenseValid to
 * false. A missing message is replaced by a default text for the error kind. GetLicenseStatus
 * condenses all of this into a short status string.
 */
using System;

namespace synchronizer.Models
{
	public class License
	{
		public string ErrorMessage { get; set; }
		public LicenseError Error { get; set; }
		public bool IsLicenseValid { get; set; }

		public bool IsEvaluation { get; set; }

		public DateTime LastFetchTime { get; set; }

		private string GetDefaultErrorMessage(LicenseError error)
		{
			switch (error)
			{
				case LicenseError.NotFound:
					return "TFS4JIRA add-on was not found in your Jira. Please install TFS4JIRA add-on in your Jira instance";
				case LicenseError.Invalid:
					return "Your license is not valid or you have obsolete version of plug-in in your JIRA.";
			}
			return "Unkonwn error occured during fetching license";
		}

		public License(bool isLicenseValid, bool isEvaluation)
		{
			Error = LicenseError.NoError;
			IsLicenseValid = isLicenseValid;

			IsEvaluation = isEvaluation;
			LastFetchTime = DateTime.Now;
			if(!IsLicenseValid)
				SetError(LicenseError.Invalid, ""); //DRY: another check for license.
		}

		public License(LicenseError occurredError, string errorMessage = "")
		{
			SetError(occurredError, errorMessage);
			LastFetchTime = DateTime.Now;
		}

		private void SetError(LicenseError occurredError, string errorMessage)
		{
			Error = occurredError;
			ErrorMessage = !string.IsNullOrEmpty(errorMessage) ? errorMessage : GetDefaultErrorMessage(Error);
			if(Error != LicenseError.NoError)
				IsLicenseValid = false;
		}

		public string GetLicenseStatus()
		{
			// Error kinds are checked first, so a NotFound license reports not_found even though
			// it is also invalid. The eval status is reachable only for a valid license.
			switch(Error)
			{
				case LicenseError.NotFound:
					return "not_found";

				case LicenseError.AddOnTooOld:
					return "too_old";
			}

			if(!IsLicenseValid || Error == LicenseError.Invalid)
				return "invalid";

			if(IsEvaluation)
				return "eval";

			if(IsLicenseValid)
				return "paid";

			return "unknown";
		}

	}
}
