/*
 * Gives EF Core access to stored settings in the SQLite file named by ConnectionString, with
 * default table naming for Settings.
 */
using PelreRel.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PelreRel.Services
{
    public class SettingContext : DbContext
    {
        public string ConnectionString = "";
        public SettingContext()
        {
            
        }
        public SettingContext(string connection)
        {
            ConnectionString = connection;
        }
        public virtual DbSet<SettingModel> Settings { get; set; }

        /// <summary>
        /// Builds the connection on first use, so the path may be set after construction.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionBuilder)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = ConnectionString };
            var connection = new SqliteConnection(connectionStringBuilder.ToString());
            optionBuilder.UseSqlite(connection);
        }
    }
}
