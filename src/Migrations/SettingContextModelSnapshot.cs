/*
 * Records the Entity Framework Core model that SettingContext's migrations have built, so that
 * adding a new migration can compare the current entity classes against it and emit only the
 * differences. It maps one entity, SettingModel, to the Settings table; every column except Id is
 * nullable text apart from the Signed_In flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using PelreRel.Services;
namespace PelreRel.Migrations
{
    [DbContext(typeof(SettingContext))]
    partial class SettingContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("PelreRel.Models.SettingModel", b =>
                {
                    // The database assigns Id on insert, so new rows leave it unset.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Last_Download_Path")
                        .HasColumnType("TEXT");

                    b.Property<string>("Last_Theme_Color")
                        .HasColumnType("TEXT");

                    b.Property<string>("Last_User")
                        .HasColumnType("TEXT");

                    b.Property<string>("Password")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reverse1")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reverse2")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reverse3")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reverse4")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reverse5")
                        .HasColumnType("TEXT");

                    // The bool is stored in an INTEGER column as 0 or 1.
                    b.Property<bool>("Signed_In")
                        .HasColumnType("INTEGER");

                    b.Property<string>("User_Id")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Without this, the table would be named after the context's property or the
                    // entity instead of Settings.
                    b.ToTable("Settings");
                });
        }
    }
}
