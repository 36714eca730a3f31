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
    [Migration("20241011092853_InitProvisioningConfigBranding")]
    partial class InitProvisioningConfigBranding
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AccountToBeProvisionedEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("CsId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasHire")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsStationary")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("LastUpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("MovedToInactiveDirectoryEntryAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProvisioningPassword")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

            modelBuilder.Entity("BranoLin.Client.Worker.Service.Db.Entities.AdProvisioningConfigurationEntity", b =>
                {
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

                            b1.Property<string>("InactiveOuPath")
                                .HasColumnType("TEXT");

                            b1.Property<int>("InactiveOuPathRetentionDays")
                                .HasColumnType("INTEGER");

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

                    b.Navigation("ConnectionSettings")
                        .IsRequired();

                    b.Navigation("OuSettings")
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
