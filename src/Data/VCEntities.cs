using System.Data.Entity;
using VisualCronWebClient.Data.Entity;

namespace VisualCronWebClient.Data
{
    /// <summary>
    /// The user profile database, opened through the "VCEntities" connection string. Grid and
    /// client settings are reached through the profile's navigation properties, which load
    /// lazily.
    /// </summary>
    public class VCEntities : DbContext
    {
        public VCEntities() : base("name=VCEntities")
        {
        }

        public DbSet<UserProfile> UserProfile { get; set; }
        public DbSet<ConnectionProfile> ConnectionProfile { get; set; }
    }
}
