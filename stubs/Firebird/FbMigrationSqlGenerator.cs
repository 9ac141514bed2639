// Stands in for FirebirdSql.Data.EntityFramework6 (Firebird's EF6 provider, used only by the Azure
// deployment's Firebird context), which is not available here. Only what src/Db/Firebird calls
// is declared, so those files compile; the Azure path is not run on these machines and this
// generator refuses to produce SQL.
using System;
using System.Collections.Generic;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;

namespace FirebirdSql.Data.EntityFramework6
{
    public class FbMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            throw new NotSupportedException("The Firebird EF6 provider is not available in this build.");
        }

        protected virtual IEnumerable<MigrationStatement> Generate(AddColumnOperation operation)
        {
            throw new NotSupportedException("The Firebird EF6 provider is not available in this build.");
        }

        protected MigrationStatement Statement(string sql, bool suppressTransaction = false)
        {
            return new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction };
        }
    }
}
