using System;
using PelreRel.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelreRel.Migrations
{
    [DbContext(typeof(LMDbContext))]
    [Migration("20200722100702_AddRSSFeedFieldToUserOption")]
    partial class AddRSSFeedFieldToUserOption
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("core")
                .HasAnnotation("ProductVersion", "3.1.5");

            modelBuilder.Entity("PelreRel.Models.BraleViasItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("SKU")
                        .HasColumnType("TEXT");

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

                    b.HasKey("Id");

                    b.ToTable("CPItems");
                });

            modelBuilder.Entity("PelreRel.Models.UserOptionModel", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("default_path")
                        .HasColumnType("TEXT");

                    b.Property<bool>("is_read_news")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("read_news_date")
                        .HasColumnType("TEXT");

                    b.Property<bool>("skip_wf_cache")
                        .HasColumnType("INTEGER");

                    b.HasKey("id");

                    b.ToTable("Options");
                });
#pragma warning restore 612, 618
        }
    }
}
