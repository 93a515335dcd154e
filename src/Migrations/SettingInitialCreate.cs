using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using PelreRel.Services;
namespace PelreRel.Migrations
{
    /// <summary>
    /// Creates the Settings table of Settings.db; tied to SettingContext so that LMDbContext's
    /// migrations never run on that file.
    /// </summary>
    [DbContext(typeof(SettingContext))]
    [Migration("20200629093618_SettingInitialCreate")]
    public class SettingInitialCreate : Migration
    {
        /// <summary>
        /// Id is an SQLite AUTOINCREMENT key, so the ids of deleted rows are never handed out
        /// again. Only Id and Signed_In are NOT NULL; every text column, Password included, may
        /// hold null, so readers must allow for it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    User_Id = table.Column<string>(nullable: true),
                    Signed_In = table.Column<bool>(nullable: false),
                    Last_User = table.Column<string>(nullable: true),
                    Password = table.Column<string>(nullable: true),
                    Last_Download_Path = table.Column<string>(nullable: true),
                    Last_Theme_Color = table.Column<string>(nullable: true),
                    Reverse1 = table.Column<string>(nullable: true),
                    Reverse2 = table.Column<string>(nullable: true),
                    Reverse3 = table.Column<string>(nullable: true),
                    Reverse4 = table.Column<string>(nullable: true),
                    Reverse5 = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Id alone forms the key, so nothing stops several settings rows from existing
                    // at once.
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });
        }

        /// <summary>
        /// Reverting drops the table with every row in it; nothing is copied out first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Settings");
        }
    }
}
