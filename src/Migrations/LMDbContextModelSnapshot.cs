/*
 * Records the full current shape of the database model for LMDbContext: the default schema core,
 * an item table CPItems and a settings table Options. EF Core migration tooling compares the live
 * model against this snapshot to work out the next migration's operations. It must therefore match
 * the model as it stands after the latest migration, including the server_name, is_start_auto and
 * news columns that the migrations in this folder add.
 */
using PelreRel.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelreRel.Migrations
{
    [DbContext(typeof(LMDbContext))]
    partial class LMDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are named by strings rather than types, so this snapshot compiles even when the
        /// model classes change.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // Every table below is placed in the core schema, because none sets its own schema.
            modelBuilder
                .HasDefaultSchema("core")
                .HasAnnotation("ProductVersion", "5.0.4");

            modelBuilder.Entity("PelreRel.Models.BraleViasItem", b =>
                {
                    // The database assigns this integer key on insert, so new items are added with
                    // Id left at 0.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("SKU")
                        .HasColumnType("TEXT");

                    // bool properties are stored as INTEGER columns and are non-nullable, because
                    // bool is a value type.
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

                    // price, sound_count and sample_rate are held as TEXT rather than numbers. Any
                    // string property without IsRequired, like these, is nullable.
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

                    b.HasKey("Id");

                    b.ToTable("CPItems");
                });

            modelBuilder.Entity("PelreRel.Models.UserOptionModel", b =>
                {
                    // This key is named id in lowercase, while CPItems uses Id. Each name must
                    // match its model property exactly.
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("default_path")
                        .HasColumnType("TEXT");

                    b.Property<bool>("is_read_news")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("is_start_auto")
                        .HasColumnType("INTEGER");

                    // The DateTime is kept as a TEXT column. The migration that added it filled
                    // existing rows with DateTime.MinValue.
                    b.Property<System.DateTime>("read_news_date")
                        .HasColumnType("TEXT");

                    // The column is nullable, matching the migration that added it without a
                    // default.
                    b.Property<string>("server_name")
                        .HasColumnType("TEXT");

                    b.Property<bool>("skip_wf_cache")
                        .HasColumnType("INTEGER");

                    b.HasKey("id");

                    // Holds the settings rows. The migrations in this folder add columns to this
                    // table only.
                    b.ToTable("Options");
                });
#pragma warning restore 612, 618
        }
    }
}
