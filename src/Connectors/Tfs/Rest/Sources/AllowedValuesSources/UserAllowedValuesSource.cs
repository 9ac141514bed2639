/*
 * Offers the display name of each allowed user identity as an allowed value; projectId and
 * fieldName are ignored, so every user field gets the same list.
 */
using synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class UserAllowedValuesSource : IAllowedValuesSource
    {
        public IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken)
         => TfsUsersViewSourceFactory.GetUsersSource(safeVssConnection)
                .AllowedUserIdentities(cancellationToken)
                .Select(identity => new ValueWithLabel(identity.DisplayName));
    }
}
