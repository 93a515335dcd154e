/*
 * Migration that adds a news-read flag and a news date to the core.Options table, and removes the
 * same two columns again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelreRel.Migrations
{
    public partial class AddRSSFeedFieldToUserOption : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every existing row needs a value; each starts as
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "is_read_news",
                schema: "core",
                table: "Options",
                nullable: false,
                defaultValue: false);

            // Because the column allows no null, existing rows get DateTime.MinValue, which is
            // midnight on 1 January of year 1. Code reading the date should treat that value as
            // never set.
            migrationBuilder.AddColumn<DateTime>(
                name: "read_news_date",
                schema: "core",
                table: "Options",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "is_read_news",
                schema: "core",
                table: "Options");

            migrationBuilder.DropColumn(
                name: "read_news_date",
                schema: "core",
                table: "Options");
        }
    }
}
