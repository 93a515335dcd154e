/*
 * Creates, and on rollback removes, two tables in a "core" schema: CPItems, a catalog of items
 * with text, count and flag columns, and Options, a small settings table. Up builds the tables,
 * Down drops them, and BuildTargetModel records the entity model as it stands once Up has run.
 * Entity Framework Core compares that recorded model with the current entity classes when it
 * generates the next migration, so the columns listed in Up and in BuildTargetModel have to
 * describe the same shape.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;


using PelreRel.Services;
namespace PelreRel.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to LMDbContext, and the Migration id sets its
    /// place in the sequence of applied migrations for that context.
    /// </summary>
    [DbContext(typeof(LMDbContext))]
    [Migration("20200629093617_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Runs when the database is migrated forward: it ensures the schema exists, then creates
        /// both tables with their primary keys.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "core");

            migrationBuilder.CreateTable(
                name: "CPItems",
                schema: "core",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SKU = table.Column<string>(nullable: true),
                    add2newdb = table.Column<bool>(nullable: false),
                    category = table.Column<string>(nullable: true),
                    company = table.Column<string>(nullable: true),
                    date_added = table.Column<string>(nullable: true),
                    details_long = table.Column<string>(nullable: true),
                    details_short = table.Column<string>(nullable: true),
                    download_count = table.Column<int>(nullable: false),
                    downloadpath = table.Column<string>(nullable: true),
                    emails = table.Column<string>(nullable: true),
                    format = table.Column<string>(nullable: true),
                    has_alt_version = table.Column<string>(nullable: true),
                    has_extras = table.Column<string>(nullable: true),
                    image_uri = table.Column<string>(nullable: true),
                    keywords = table.Column<string>(nullable: true),
                    library_name = table.Column<string>(nullable: true),
                    library_title = table.Column<string>(nullable: true),
                    path = table.Column<string>(nullable: true),
                    price = table.Column<string>(nullable: true),
                    promo_text = table.Column<string>(nullable: true),
                    sale = table.Column<string>(nullable: true),
                    sample_rate = table.Column<string>(nullable: true),
                    short_description = table.Column<string>(nullable: true),
                    sound_count = table.Column<string>(nullable: true),
                    splits = table.Column<string>(nullable: true),
                    stripeID = table.Column<string>(nullable: true),
                    total_file_count = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key column, so each CPItems row is identified by its Id
                    // alone.
                    table.PrimaryKey("PK_CPItems", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Options",
                schema: "core",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    default_path = table.Column<string>(nullable: true),
                    skip_wf_cache = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // The Options key column is the lower-case id, matching the property name used
                    // in the model snapshot.
                    table.PrimaryKey("PK_Options", x => x.id);
                });
        }

        /// <summary>
        /// Reverses Up by dropping both tables. No foreign keys link them, so the order in which
        /// they are dropped does not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "CPItems",
                schema: "core");

            migrationBuilder.DropTable(
                name: "Options",
                schema: "core");
        }

        /// <summary>
        /// Holds the model as it stands after this migration; Entity Framework Core diffs against
        /// it rather than against the live database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The default schema "core" applies to every entity below that names no schema of its
            // own.
            modelBuilder.HasDefaultSchema("core")
                .HasAnnotation("ProductVersion", "3.1.5");

            // Entities are keyed by full CLR type name; renaming or moving BraleViasItem makes
            // later diffs treat it as a new entity.
            modelBuilder.Entity("PelreRel.Models.BraleViasItem", b =>
                {
                    // ValueGeneratedOnAdd tells EF that the database supplies Id on insert,
                    // matching the autoincrement column created in Up.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("SKU")
                        .HasColumnType("TEXT");

                    // SQLite has no boolean type, so bool properties are stored in INTEGER columns
                    // as 0 or 1.
                    b.Property<bool>("add2newdb")
                        .HasColumnType("INTEGER");

                    b.Property<string>("category")
                        .HasColumnType("TEXT");

                    b.Property<string>("company")
                        .HasColumnType("TEXT");

                    b.Property<string>("date_added")
                        .HasColumnType("TEXT");

                    b.Property<string>("details_long")
                        .HasColumnType("TEXT");

                    b.Property<string>("details_short")
                        .HasColumnType("TEXT");

                    b.Property<int>("download_count")
                        .HasColumnType("INTEGER");

                    b.Property<string>("downloadpath")
                        .HasColumnType("TEXT");

                    b.Property<string>("emails")
                        .HasColumnType("TEXT");

                    b.Property<string>("format")
                        .HasColumnType("TEXT");

                    b.Property<string>("has_alt_version")
                        .HasColumnType("TEXT");

                    b.Property<string>("has_extras")
                        .HasColumnType("TEXT");

                    b.Property<string>("image_uri")
                        .HasColumnType("TEXT");

                    b.Property<string>("keywords")
                        .HasColumnType("TEXT");

                    b.Property<string>("library_name")
                        .HasColumnType("TEXT");

                    b.Property<string>("library_title")
                        .HasColumnType("TEXT");

                    b.Property<string>("path")
                        .HasColumnType("TEXT");

                    b.Property<string>("price")
                        .HasColumnType("TEXT");

                    b.Property<string>("promo_text")
                        .HasColumnType("TEXT");

                    b.Property<string>("sale")
                        .HasColumnType("TEXT");

                    b.Property<string>("sample_rate")
                        .HasColumnType("TEXT");

                    b.Property<string>("short_description")
                        .HasColumnType("TEXT");

                    b.Property<string>("sound_count")
                        .HasColumnType("TEXT");

                    b.Property<string>("splits")
                        .HasColumnType("TEXT");

                    b.Property<string>("stripeID")
                        .HasColumnType("TEXT");

                    b.Property<int>("total_file_count")
                        .HasColumnType("INTEGER");

                    // HasKey names Id explicitly, matching the PK_CPItems key created in Up.
                    b.HasKey("Id");

                    // ToTable maps BraleViasItem to the CPItems table; without it the entity would
                    // map to a table named after the entity or its DbSet.
                    b.ToTable("CPItems");
                });

            // UserOptionModel maps onto Options with the same three columns created in Up.
            modelBuilder.Entity("PelreRel.Models.UserOptionModel", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("default_path")
                        .HasColumnType("TEXT");

                    b.Property<bool>("skip_wf_cache")
                        .HasColumnType("INTEGER");

                    // The key property is the lower-case id, so it is named here explicitly rather
                    // than relying on an Id property.
                    b.HasKey("id");

                    // The table name Options must stay the same as the name used in Up and Down
                    // for queries and rollbacks to reach this table.
                    b.ToTable("Options");
                });
        }
    }
}
