/*
 * Describes the database model of the provisioning context as EF Core sees it. There is a table of
 * provisioned accounts and a table of AD configurations, whose connection and OU settings are
 * owned types stored in the same configuration table. EF Core compares the current model with this
 * snapshot when a migration is added, so the two must stay in step. Column types are only TEXT and
 * INTEGER: GUIDs, strings and DateTimeOffset values map to TEXT, and booleans and numbers map to
 * INTEGER.
 */
#pragma warning disable IDE0058, IDE0060, IDE1006

using BranoLin.Client.Worker.Service.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BranoLin.Client.Worker.Service.Migrations
{
    [DbContext(typeof(BranoLinProvisioningContext))]
    partial class BranoLinProvisioningContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which EF Core version this snapshot was built with.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AccountToBeProvisionedEntity", b =>
                {
                    // The Guid key is generated when an entity is added, so new rows created by
                    // the provisioning job need no Id set.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Holds the account's Id from the account service.
                    b.Property<long>("CsId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    // No index or unique constraint is declared on Email. One row per email is
                    // kept only because the provisioning job looks the row up before inserting.
                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The entity holds a collection, but the column is a single TEXT value, so the
                    // group IDs are stored as text.
                    b.Property<string>("GroupIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasHire")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsStationary")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastUpdatedAt")
                        .HasColumnType("TEXT");

                    // Nullable: rows with no value here never pass the deprovisioning retention
                    // cutoff.
                    b.Property<DateTimeOffset?>("MovedToInactiveDirectoryEntryAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Holds the encrypted password as received; it is decrypted only when
                    // provisioning runs.
                    b.Property<string>("ProvisioningPassword")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Rank is the only optional string on this entity; the directory upsert
                    // replaces a null with an empty string.
                    b.Property<string>("Rank")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserFields")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AccountToBeProvisionedEntities");
                });

            modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AdProvisioningConfigurationEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountGroupIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastUpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AdProvisioningConfigurations");
                });

            // A second block for the same entity adds its owned types, and EF Core merges it with
            // the block above.
            modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AdProvisioningConfigurationEntity", b =>
                {
                    // The owned settings have no table of their own. Their key is the owner's Id,
                    // which also serves as the foreign key, and their columns sit in
                    // AdProvisioningConfigurations.
                    b.OwnsOne("Seafarer.Identity.Shared.Dtos.AdProvisioningConnectionSettingsDto", "ConnectionSettings", b1 =>
                        {
                            b1.Property<Guid>("AdProvisioningConfigurationEntityId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Domain")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("Host")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("Password")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<string>("Username")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.HasKey("AdProvisioningConfigurationEntityId");

                            b1.ToTable("AdProvisioningConfigurations");

                            b1.WithOwner()
                                .HasForeignKey("AdProvisioningConfigurationEntityId");
                        });

                    b.OwnsOne("Seafarer.Identity.Shared.Dtos.AdProvisioningOuSettingsDto", "OuSettings", b1 =>
                        {
                            b1.Property<Guid>("AdProvisioningConfigurationEntityId")
                                .HasColumnType("TEXT");

                            b1.Property<bool>("DeleteFromInactiveOuEnabled")
                                .HasColumnType("INTEGER");

                            // Optional, unlike OuPath.
                            b1.Property<string>("InactiveOuPath")
                                .HasColumnType("TEXT");

                            // Stored as given; the deprovisioning job uses its absolute value, so
                            // a negative count acts like a positive one.
                            b1.Property<int>("InactiveOuPathRetentionDays")
                                .HasColumnType("INTEGER");

                            // When false, the deprovisioning job skips the configuration entirely,
                            // including retention deletion.
                            b1.Property<bool>("MoveToInactiveOuEnabled")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("OuPath")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.HasKey("AdProvisioningConfigurationEntityId");

                            b1.ToTable("AdProvisioningConfigurations");

                            b1.WithOwner()
                                .HasForeignKey("AdProvisioningConfigurationEntityId");
                        });

                    // Both owned settings are required, so every loaded configuration has
                    // ConnectionSettings and OuSettings.
                    b.Navigation("ConnectionSettings")
                        .IsRequired();

                    b.Navigation("OuSettings")
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
