/*
 * Up creates the tables of the two provisioning entities, and Down drops them again. Guid and
 * DateTimeOffset values are stored as TEXT, and bools and integer numbers as INTEGER. The
 * JSON-converted collections are TEXT columns, and the owned settings objects become prefixed
 * columns of the configuration table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoLin.Client.Worker.Service.Migrations
{
    /// <inheritdoc />
    public partial class InitProvisioningConfigBranding : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The only nullable columns are Rank, MovedToInactiveDirectoryEntryAt and DeletedAt,
            // which are the nullable properties of the entity. GroupIds and UserFields hold the
            // JSON text that AsJson writes, for example [4,7] for two group ids.
            migrationBuilder.CreateTable(
                name: "AccountToBeProvisionedEntities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CsId = table.Column<long>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    Rank = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    HasHire = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStationary = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProvisioningPassword = table.Column<string>(type: "TEXT", nullable: false),
                    GroupIds = table.Column<string>(type: "TEXT", nullable: false),
                    UserFields = table.Column<string>(type: "TEXT", nullable: false),
                    MovedToInactiveDirectoryEntryAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid Id is the key; this migration creates no other index and no foreign
                    // key.
                    table.PrimaryKey("PK_AccountToBeProvisionedEntities", x => x.Id);
                });

            // The flattened settings keep their property names, prefixed by OuSettings_ and
            // ConnectionSettings_; of these only OuSettings_InactiveOuPath may be NULL.
            migrationBuilder.CreateTable(
                name: "AdProvisioningConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AccountGroupIds = table.Column<string>(type: "TEXT", nullable: false),
                    OuSettings_OuPath = table.Column<string>(type: "TEXT", nullable: false),
                    OuSettings_InactiveOuPath = table.Column<string>(type: "TEXT", nullable: true),
                    OuSettings_MoveToInactiveOuEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OuSettings_DeleteFromInactiveOuEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OuSettings_InactiveOuPathRetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ConnectionSettings_Host = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Domain = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Username = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionSettings_Password = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the same as in the accounts table: the Guid Id inherited from
                    // BaseAuditableEntity.
                    table.PrimaryKey("PK_AdProvisioningConfigurations", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, so the drop order does not matter; dropping
            // removes every stored row.
            migrationBuilder.DropTable(name: "AccountToBeProvisionedEntities");
            migrationBuilder.DropTable(name: "AdProvisioningConfigurations");
        }
    }
}
