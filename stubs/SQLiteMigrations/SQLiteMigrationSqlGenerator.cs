// Stands in for the migration SQL generator that EF 6 lacks for SQLite: it writes the SQLite SQL
// for what the automatic migration asks of a new schema (tables, indexes and the migration
// history rows).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;

namespace SQLiteMigrations
{
    public class SQLiteMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations,
                                                                 string providerManifestToken)
        {
            var operations = migrationOperations.ToList();
            // SQLite cannot add a foreign key to a table afterwards, so each key is written into
            // the definition of its column in CREATE TABLE.
            var foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
            var statements = new List<MigrationStatement>();

            foreach (var operation in operations)
            {
                var createTable = operation as CreateTableOperation;
                var createIndex = operation as CreateIndexOperation;
                var history = operation as HistoryOperation;

                if (createTable != null)
                {
                    var table = Name(createTable.Name);
                    var keyColumns = createTable.PrimaryKey.Columns;
                    var definitions = createTable.Columns
                        .Select(c => Column(c, table, foreignKeys, keyColumns.Count == 1 && c.IsIdentity))
                        .ToList();
                    // A single identity key is already the column's INTEGER PRIMARY KEY.
                    if (!createTable.Columns.Any(c => c.IsIdentity && keyColumns.Count == 1))
                    {
                        definitions.Add("PRIMARY KEY (" + string.Join(", ", keyColumns.Select(Quote)) + ")");
                    }
                    Add(statements, "CREATE TABLE " + Quote(table) + " (" + string.Join(", ", definitions) + ")");
                }
                else if (createIndex != null)
                {
                    // Index names are per database in SQLite, while the ones EF makes are per
                    // table.
                    var table = Name(createIndex.Table);
                    Add(statements, "CREATE " + (createIndex.IsUnique ? "UNIQUE " : "") + "INDEX " +
                                    Quote(table + "_" + createIndex.Name) + " ON " + Quote(table) + " (" +
                                    string.Join(", ", createIndex.Columns.Select(Quote)) + ")");
                }
                else if (history != null)
                {
                    foreach (DbInsertCommandTree insert in history.CommandTrees)
                    {
                        var set = ((DbScanExpression)insert.Target.Expression).Target;
                        var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
                        Add(statements, "INSERT INTO " + Quote(set.Table ?? set.Name) + " (" +
                                        string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression)c.Property).Property.Name))) +
                                        ") VALUES (" +
                                        string.Join(", ", clauses.Select(c => Literal((c.Value as DbConstantExpression)?.Value))) +
                                        ")");
                    }
                }
                else if (!(operation is AddForeignKeyOperation))
                {
                    throw new NotSupportedException("SQLite migrations do not support " + operation.GetType().Name);
                }
            }
            return statements;
        }

        static void Add(List<MigrationStatement> statements, string sql)
        {
            statements.Add(new MigrationStatement { Sql = sql });
        }

        static string Column(ColumnModel column, string table, List<AddForeignKeyOperation> foreignKeys, bool identityKey)
        {
            if (identityKey)
            {
                return Quote(column.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            }

            var sql = Quote(column.Name) + " " + StoreType(column.Type) + (column.IsNullable == false ? " NOT NULL" : "");
            var key = foreignKeys.FirstOrDefault(k => Name(k.DependentTable) == table &&
                                                      k.DependentColumns.Count == 1 &&
                                                      k.DependentColumns[0] == column.Name);
            if (key != null)
            {
                sql += " REFERENCES " + Quote(Name(key.PrincipalTable)) + " (" + Quote(key.PrincipalColumns[0]) + ")" +
                       (key.CascadeDelete ? " ON DELETE CASCADE" : "");
            }
            return sql;
        }

        /// <summary>
        /// Type names that System.Data.SQLite reads back as the matching CLR types.
        /// </summary>
        static string StoreType(PrimitiveTypeKind type)
        {
            switch (type)
            {
                case PrimitiveTypeKind.Boolean: return "bit";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Binary: return "blob";
                default: return "nvarchar";
            }
        }

        /// <summary>
        /// The statements carry no parameters, so values are written as SQL literals.
        /// </summary>
        static string Literal(object value)
        {
            var bytes = value as byte[];
            if (value == null) return "NULL";
            if (bytes != null) return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        /// <summary>
        /// SQLite has no schemas: "dbo.UserProfiles" becomes "UserProfiles".
        /// </summary>
        static string Name(string name)
        {
            return name.Substring(name.IndexOf('.') + 1);
        }

        static string Quote(string name)
        {
            return "\"" + name + "\"";
        }
    }
}
