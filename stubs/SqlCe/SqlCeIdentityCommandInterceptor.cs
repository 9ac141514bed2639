// Stands in for SQL Server Compact's "ALTER TABLE t ALTER COLUMN Id IDENTITY (n, 1)" on SQLite:
// the statement is rewritten into an update of sqlite_sequence, so the next generated id of the
// table follows n - 1 (SQLite's AUTOINCREMENT never goes below the largest id anyway).
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Text.RegularExpressions;

namespace SqlServerCompact.StandIn
{
    public class SqlCeIdentityCommandInterceptor : DbCommandInterceptor
    {
        private static readonly Regex AlterIdentity = new Regex(
            @"^\s*ALTER\s+TABLE\s+\[?(?<table>\w+)\]?\s+ALTER\s+COLUMN\s+\[?\w+\]?\s+IDENTITY\s*\(\s*(?<seed>-?\d+)\s*,\s*1\s*\)\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const string UpdateSequenceSql =
            "UPDATE sqlite_sequence SET seq = @seq WHERE name = @name; " +
            "INSERT INTO sqlite_sequence (name, seq) SELECT @name, @seq WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name = @name);";

        public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            var match = AlterIdentity.Match(command.CommandText ?? string.Empty);
            if (!match.Success)
            {
                return;
            }
            command.CommandText = UpdateSequenceSql;
            command.Parameters.Clear();
            AddParameter(command, "@name", match.Groups["table"].Value);
            AddParameter(command, "@seq", long.Parse(match.Groups["seed"].Value) - 1);
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
