/*
 * An Entity Framework context that exposes application settings as a set, saved through the
 * inherited SaveChanges.
 */
using System;
using System.Data.Entity;
using synchronizer.Domain.Entity;

namespace synchronizer.Domain
{

    public interface IApplicationSettingsContext : ISynchronizerContext, IDisposable
    {
        IDbSet<ApplicationSetting> ApplicationSettings { get; set; }
    }
}
