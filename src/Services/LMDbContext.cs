/*
 * Opens an Entity Framework Core context on the SQLite file named by ConnectionString and maps
 * user options and items to the Options and CPItems tables, each keyed by its own id property.
 */
using PelreRel.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PelreRel.Services
{
    public class LMDbContext : DbContext
    {
        public string ConnectionString = "";
        public LMDbContext()
        {
            
        }
        public LMDbContext(string connection)
        {
            ConnectionString = connection;
        }
        public virtual DbSet<BraleViasItem> CPItems { get; set; }
        public virtual DbSet<UserOptionModel> Options { get; set; }

        /// <summary>
        /// Runs when the context is first used, so a path set on ConnectionString after the
        /// parameterless constructor still applies; unlike the catalogue context, extensions stay
        /// disabled.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionBuilder)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = ConnectionString };
            var connection = new SqliteConnection(connectionStringBuilder.ToString());
            optionBuilder.UseSqlite(connection);
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("core");

            modelBuilder.Entity<UserOptionModel>().ToTable("Options").HasKey(s => s.id);
            // Keys follow each model's casing: lowercase id on options, Id on items.
            modelBuilder.Entity<BraleViasItem>().ToTable("CPItems").HasKey(s => s.Id);
            base.OnModelCreating(modelBuilder); 
        }
    }
}
