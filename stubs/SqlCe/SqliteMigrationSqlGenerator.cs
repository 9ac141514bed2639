// Stands in for SQL Server Compact's EF6 provider: this application's embedded database is
// SQLite (System.Data.SQLite.EF6), which ships no migrations SQL generator. This is a small one,
// enough for code-first migrations to create and extend the schema.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerCompact.StandIn
{
    /// <summary>Minimal EF6 migrations SQL generator for SQLite (System.Data.SQLite.EF6 ships none).
    /// Supports what code-first needs to create a schema; SQLite cannot ALTER/DROP constraints,
    /// so those operations throw.</summary>
    public class SqliteMigrationSqlGenerator : MigrationSqlGenerator
    {
        private DbProviderServices _services;
        private List<MigrationStatement> _out;

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> operations, string providerManifestToken)
        {
            _services = (DbProviderServices)System.Data.SQLite.EF6.SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            ProviderManifest = _services.GetProviderManifest(providerManifestToken);
            _out = new List<MigrationStatement>();
            var ops = operations.ToList();
            // SQLite has no ALTER TABLE ADD CONSTRAINT: fold foreign keys into the CREATE TABLE of the same batch
            var fks = ops.OfType<AddForeignKeyOperation>().ToList();
            foreach (var op in ops)
            {
                // Foreign keys are written into the CREATE TABLE of their dependent table in the
                // same batch, and a DropForeignKeyOperation writes no statement. SQL Server
                // Compact's generator writes separate ALTER TABLE ADD CONSTRAINT and DROP
                // CONSTRAINT statements instead.
                if (op is CreateTableOperation ct) CreateTable(ct, fks.Where(f => Name(f.DependentTable) == Name(ct.Name)));
                else if (op is AddForeignKeyOperation fk)
                {
                    // A foreign key on a table that this batch does not create throws
                    // NotSupportedException here, where SQL Server Compact's generator alters the
                    // existing table. Any operation type without a branch below, such as
                    // AlterColumnOperation, also throws, although that generator handles it.
                    if (!ops.OfType<CreateTableOperation>().Any(c => Name(c.Name) == Name(fk.DependentTable)))
                        throw new NotSupportedException("SQLite: cannot add a foreign key to an existing table " + fk.DependentTable);
                }
                else if (op is DropForeignKeyOperation) { /* dropped together with its table */ }
                else if (op is DropTableOperation dt) Add("DROP TABLE " + Q(Name(dt.Name)));
                else if (op is AddColumnOperation ac) Add("ALTER TABLE " + Q(Name(ac.Table)) + " ADD COLUMN " + Column(ac.Column));
                else if (op is DropColumnOperation dc) Add("ALTER TABLE " + Q(Name(dc.Table)) + " DROP COLUMN " + Q(dc.Name));
                else if (op is RenameTableOperation rt) Add("ALTER TABLE " + Q(Name(rt.Name)) + " RENAME TO " + Q(Name(rt.NewName)));
                else if (op is RenameColumnOperation rc) Add("ALTER TABLE " + Q(Name(rc.Table)) + " RENAME COLUMN " + Q(rc.Name) + " TO " + Q(rc.NewName));
                else if (op is CreateIndexOperation ci)
                    Add("CREATE " + (ci.IsUnique ? "UNIQUE " : "") + "INDEX " + Q(IndexName(ci.Table, ci.Name)) + " ON " + Q(Name(ci.Table))
                        + " (" + string.Join(", ", ci.Columns.Select(Q)) + ")");
                else if (op is DropIndexOperation di) Add("DROP INDEX " + Q(IndexName(di.Table, di.Name)));
                else if (op is SqlOperation sql) Add(sql.Sql, sql.SuppressTransaction);
                else if (op is HistoryOperation h) History(h);
                else throw new NotSupportedException("SQLite migrations: " + op.GetType().Name + " is not supported");
            }
            return _out;
        }

        private void CreateTable(CreateTableOperation op, IEnumerable<AddForeignKeyOperation> fks)
        {
            var pk = op.PrimaryKey;
            var identityPk = pk != null && pk.Columns.Count == 1
                && op.Columns.Any(c => c.Name == pk.Columns[0] && c.IsIdentity);
            var lines = op.Columns.Select(c => "  " + (identityPk && c.Name == pk.Columns[0]
                ? Q(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL" : Column(c))).ToList();
            if (pk != null && !identityPk)
                lines.Add("  PRIMARY KEY (" + string.Join(", ", pk.Columns.Select(Q)) + ")");
            foreach (var fk in fks)
                lines.Add("  FOREIGN KEY (" + string.Join(", ", fk.DependentColumns.Select(Q)) + ") REFERENCES "
                    + Q(Name(fk.PrincipalTable)) + " (" + string.Join(", ", fk.PrincipalColumns.Select(Q)) + ")"
                    + (fk.CascadeDelete ? " ON DELETE CASCADE" : ""));
            Add("CREATE TABLE " + Q(Name(op.Name)) + " (\n" + string.Join(",\n", lines) + "\n)");
        }

        private string Column(ColumnModel c)
        {
            var sb = new StringBuilder(Q(c.Name)).Append(' ').Append(StoreType(c));
            if (c.IsNullable == false) sb.Append(" NOT NULL");
            if (c.DefaultValueSql != null) sb.Append(" DEFAULT (").Append(c.DefaultValueSql).Append(')');
            else if (c.DefaultValue != null) sb.Append(" DEFAULT ").Append(Literal(c.DefaultValue));
            else if (c.IsNullable == false && c.Type != PrimitiveTypeKind.Binary)
                sb.Append(" DEFAULT ").Append(Literal(c.ClrDefaultValue)); // needed by ADD COLUMN ... NOT NULL
            return sb.ToString();
        }

        private string StoreType(ColumnModel c)
        {
            if (c.StoreType != null) return c.StoreType;
            var usage = ProviderManifest.GetStoreType(c.TypeUsage); // the provider's own names: int, nvarchar, bit, datetime...
            var name = usage.EdmType.Name;
            if ((c.Type == PrimitiveTypeKind.String || c.Type == PrimitiveTypeKind.Binary) && c.MaxLength.HasValue && c.MaxLength > 0)
                return name + "(" + c.MaxLength + ")";
            if (c.Type == PrimitiveTypeKind.Decimal && c.Precision.HasValue)
                return name + "(" + c.Precision + "," + (c.Scale ?? 0) + ")";
            return name;
        }

        // __MigrationHistory inserts/deletes come as command trees: let the provider write the SQL, inline the parameters
        private void History(HistoryOperation op)
        {
            foreach (var tree in op.CommandTrees)
            {
                using (var cmd = _services.CreateCommandDefinition(ProviderManifest, tree).CreateCommand())
                {
                    var sql = cmd.CommandText;
                    foreach (var p in cmd.Parameters.Cast<DbParameter>().OrderByDescending(p => p.ParameterName.Length))
                    {
                        var name = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                        sql = sql.Replace(name, Literal(p.Value));
                    }
                    Add(sql);
                }
            }
        }

        private void Add(string sql, bool suppressTransaction = false)
            => _out.Add(new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction, BatchTerminator = ";" });

        private static string Name(string name) { var i = name.LastIndexOf('.'); return i < 0 ? name : name.Substring(i + 1); } // no schemas in SQLite
        private static string IndexName(string table, string name) => Name(table) + "_" + name;
        private static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

        private static string Literal(object v)
        {
            switch (v)
            {
                case null: return "NULL";
                case DBNull _: return "NULL";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case byte[] b: return "X'" + BitConverter.ToString(b).Replace("-", "") + "'";
                case bool x: return x ? "1" : "0";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
                case Guid g: return "'" + g + "'";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + v.ToString().Replace("'", "''") + "'";
            }
        }
    }
}
