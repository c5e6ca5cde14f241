using System;
using System.Data.Entity.Migrations;
using System.IO;
using SQLiteMigrations;

namespace VisualCronWebClient.Data.Migration
{
    /// <summary>
    /// Automatic migrations: the schema follows the entity classes, with no migration classes.
    /// </summary>
    public sealed class DbConfiguration : DbMigrationsConfiguration<VCEntities>
    {
        public DbConfiguration()
        {
            AutomaticMigrationsEnabled = true;
            SetSqlGenerator("System.Data.SQLite", new SQLiteMigrationSqlGenerator());

            // SQLite creates the database file but not its folder (App_Data, which git does not
            // keep while it is empty).
            var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
            if (!string.IsNullOrEmpty(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }
        }
    }
}
