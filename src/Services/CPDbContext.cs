using PelreRel.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PelreRel.Services
{
    public class CPDbContext : DbContext
    {
        public string ConnectionString = "";
        public CPDbContext()
        {
            
        }
        public DbSet<SoundModel> sound { get; set; }
        public CPDbContext(string connection)
        {
            ConnectionString = connection;
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionBuilder)
        {

            // The path goes through the builder so that special characters in it are escaped.
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = ConnectionString };
            var connection = new SqliteConnection(connectionStringBuilder.ToString());
            // Extension loading is allowed only on this catalogue connection; it must be enabled
            // before the connection is handed to EF, which disposes it with the context.
            connection.EnableExtensions();
            optionBuilder.UseSqlite(connection, true);
        }
    }
}
