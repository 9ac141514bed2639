/*
 * Exposes the static TfsService lookup of allowed tree path values for a mapped field as an
 * overridable instance method.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using synchronizer.Domain.Entity;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsTreePathAllowedValuesService
    {
        public virtual List<ValueWithLabel> GetTreePathFieldAllowedValues(SyncProfile syncProfile, TfsTeamProjectCollection projectCollection, FieldMapping mapping)
        {
            return TfsService.GetTreePathFieldAllowedValues(syncProfile, projectCollection, mapping);
        }
    }
}
