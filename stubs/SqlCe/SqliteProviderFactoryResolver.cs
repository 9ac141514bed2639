// Stands in for SQL Server Compact's EF6 provider registration: lets EF6 find the SQLite ADO.NET
// factory from a connection (the netstandard2.0 build of System.Data.SQLite does not expose it on
// DbConnection).
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace SqlServerCompact.StandIn
{
    public sealed class SqliteProviderFactoryResolver : IDbProviderFactoryResolver
    {
        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
        }
    }
}
