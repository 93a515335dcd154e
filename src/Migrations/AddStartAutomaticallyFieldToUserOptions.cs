/*
 * Migration that adds a non-nullable is_start_auto flag to core.Options, sets it to false on
 * existing rows, and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelreRel.Migrations
{
    public partial class AddStartAutomaticallyFieldToUserOptions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing row receives this false default.
            migrationBuilder.AddColumn<bool>(
                name: "is_start_auto",
                schema: "core",
                table: "Options",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "is_start_auto",
                schema: "core",
                table: "Options");
        }
    }
}
