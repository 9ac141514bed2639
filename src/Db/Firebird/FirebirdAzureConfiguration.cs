/*
 * Registers FirebirdAzureExecutionStrategy as the Entity Framework execution strategy for the
 * FirebirdSql.Data.FirebirdClient provider.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;


namespace synchronizer.Db.Firebird
{
    public class FirebirdAzureConfiguration : DbConfiguration
    {
        public FirebirdAzureConfiguration()
            : base()
        {
            SetExecutionStrategy("FirebirdSql.Data.FirebirdClient", () => new FirebirdAzureExecutionStrategy());
        }
    }
}
