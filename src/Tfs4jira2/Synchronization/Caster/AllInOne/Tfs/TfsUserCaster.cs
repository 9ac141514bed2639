using System.Threading;
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// Identity fields mapped to issue user fields: mode 1 resolves the TFS identity, which the
    /// Jira user caster turns into a Jira user, and mode 5 carries the display name.
    /// </summary>
    public class TfsUserCaster : TfsCaster
    {
        private readonly SynchronizationContext context;
        private readonly ITfsService tfsService;
        private readonly FieldMapping mapping;

        public TfsUserCaster(SynchronizationContext context, ITfsService tfsService, FieldMapping mapping)
        {
            this.context = context;
            this.tfsService = tfsService;
            this.mapping = mapping;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (mapping.MappingMode == 1)
            {
                return new IntermediateFieldValue(TfsIdentityCaster.GetTfsUserIdentityFromDisplayName(
                    context.SyncProfile, tfsService, context.TfsConnector.GetUsersSource(), tfsValue));
            }

            // Mode 5: an empty TFS value gives an empty intermediate value.
            var displayName = tfsValue is IdentityRef identityRef ? identityRef.DisplayName : tfsValue?.ToString();
            return string.IsNullOrEmpty(displayName) ? new IntermediateFieldValue() : new IntermediateFieldValue(displayName);
        }

        /// <summary>
        /// Mode 1 writes the display name of the resolved identity, or an empty string to clear
        /// the field; mode 5 writes the display name as it came.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            if (mapping.MappingMode == 1)
            {
                return TfsIdentityCaster.GetUserDisplayNameFromTfsIdentity(value.TfsUserIdentity);
            }

            return value.RawValue ?? string.Empty;
        }
    }
}
