/*
 * Migration that adds an optional text column, server_name, to core.Options and drops it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelreRel.Migrations
{
    public partial class AddedServerNameinOption : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so existing rows hold null until a value
            // is written.
            migrationBuilder.AddColumn<string>(
                name: "server_name",
                schema: "core",
                table: "Options",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "server_name",
                schema: "core",
                table: "Options");
        }
    }
}
