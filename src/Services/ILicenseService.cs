/*
 * Resolves the License that applies to a given synchronization profile.
 */
using synchronizer.Domain.Entity;
using synchronizer.Models;

namespace synchronizer.Services
{
    public interface ILicenseService
    {
        License GetLicense(SyncProfile profile);
    }
}
