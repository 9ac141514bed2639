/*
 * Formats a work item's numeric id as a culture-invariant string, so 42 becomes "42".
 */
using System.Globalization;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
	public class TfsIdValueCaster
	{
		public string FromTFS(IItem wi)
		{
			return wi.Id.ToString(CultureInfo.InvariantCulture);
		}
	}
}
