/*
 * Schema migration that adds external-system support and several process and service columns. Up
 * first widens the existing tables, then creates ExternalSystems before the two tables whose
 * foreign keys point at it, and adds the SecurityRoles foreign key last. RefreshTokens stands
 * alone and has no constraint to any other table. Down undoes every step, dropping the constraints
 * and child tables before anything they depend on, and discards any data held in the added tables
 * and columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    public partial class AnoEntMerge : Migration
    {
        /// <inheritdoc />
        /// <remarks>The inverse of Down, written from the Neardoubles target model.</remarks>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each string column added to an existing table here is nullable, so rows that already
            // exist simply get NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "LastActiveUser",
                table: "StatsProcesses",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ActivatedAccounts",
                table: "Services",
                type: "nvarchar(max)",
                nullable: true);

            // This column is non-nullable, so defaultValue: false is what lets SQL Server add it
            // to a table that already has rows; every existing service starts out with the value
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "IsRestartPending",
                table: "Services",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "PreferredAccounts",
                table: "Services",
                type: "nvarchar(max)",
                nullable: true);

            // This column is nullable, so roles that belong to no external system stay valid. Its
            // foreign key is added only at the end of Up, once ExternalSystems exists.
            migrationBuilder.AddColumn<Guid>(
                name: "ExternalSystemId",
                table: "SecurityRoles",
                type: "uniqueidentifier",
                nullable: true);

            // GroupId gets no index and no foreign key in this migration, so the database does not
            // check it against any table.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupId",
                table: "Processes",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LastActiveUser",
                table: "Processes",
                type: "nvarchar(max)",
                nullable: true);

            // This is the principal table for Certificates, ExternalSystemTenants and
            // SecurityRoles. It has to be created before any of their foreign keys can refer to
            // it.
            migrationBuilder.CreateTable(
                name: "ExternalSystems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AllowUserCreation = table.Column<bool>(type: "bit", nullable: false),
                    ClientSecret = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalSystems", x => x.Id);
                });

            // The Identity annotation "1, 1" makes Id an identity column that starts at 1 and goes
            // up by 1 for each insert.
            migrationBuilder.CreateTable(
                name: "RefreshTokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedFromIp = table.Column<string>(type: "nvarchar(45)", maxLength: 45, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExternalSystemId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    IsRevoked = table.Column<bool>(type: "bit", nullable: false),
                    JwtId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    RevokedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Scope = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Token = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    UserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    UserId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefreshTokens", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ExternalSystemTenants",
                columns: table => new
                {
                    ExternalSystemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TenantId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same external system from being linked to the
                    // same tenant twice. TenantId is not a foreign key in this migration.
                    table.PrimaryKey("PK_ExternalSystemTenants", x => new { x.ExternalSystemId, x.TenantId });
                    // Cascade delete means that deleting an external system also deletes its
                    // tenant links.
                    table.ForeignKey(
                        name: "FK_ExternalSystemTenants_ExternalSystems_ExternalSystemId",
                        column: x => x.ExternalSystemId,
                        principalTable: "ExternalSystems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ExternalSystemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Environment = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IssuerName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    SubjectName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Thumbprint = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ValidFrom = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ValidTo = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificates", x => x.Id);
                    // Cascade here too: deleting an external system also deletes its certificates.
                    table.ForeignKey(
                        name: "FK_Certificates_ExternalSystems_ExternalSystemId",
                        column: x => x.ExternalSystemId,
                        principalTable: "ExternalSystems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Certificates_ExternalSystemId",
                table: "Certificates",
                column: "ExternalSystemId");

            // The primary key starts with ExternalSystemId, so it cannot serve lookups by TenantId
            // alone. This separate index covers those lookups.
            migrationBuilder.CreateIndex(
                name: "IX_ExternalSystemTenants_TenantId",
                table: "ExternalSystemTenants",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRoles_ExternalSystemId",
                table: "SecurityRoles",
                column: "ExternalSystemId");

            // No onDelete is given, so EF Core uses ReferentialAction.NoAction. An external system
            // that any security role still references cannot be deleted until that reference is
            // cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_SecurityRoles_ExternalSystems_ExternalSystemId",
                table: "SecurityRoles",
                column: "ExternalSystemId",
                principalTable: "ExternalSystems",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This foreign key goes first, because ExternalSystems cannot be dropped while
            // SecurityRoles still refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_SecurityRoles_ExternalSystems_ExternalSystemId",
                table: "SecurityRoles");

            // Certificates and ExternalSystemTenants both have foreign keys to ExternalSystems, so
            // they must be dropped before it.
            migrationBuilder.DropTable(
                name: "Certificates");

            migrationBuilder.DropTable(
                name: "ExternalSystemTenants");

            migrationBuilder.DropTable(
                name: "RefreshTokens");

            migrationBuilder.DropTable(
                name: "ExternalSystems");

            // SQL Server will not drop a column that an index still covers, so this index has to
            // go before the SecurityRoles.ExternalSystemId column.
            migrationBuilder.DropIndex(
                name: "IX_SecurityRoles_ExternalSystemId",
                table: "SecurityRoles");

            // Dropping these columns permanently deletes the values stored in them, and running Up
            // again brings them back only as NULL or false.
            migrationBuilder.DropColumn(
                name: "LastActiveUser",
                table: "StatsProcesses");

            migrationBuilder.DropColumn(
                name: "ActivatedAccounts",
                table: "Services");

            migrationBuilder.DropColumn(
                name: "IsRestartPending",
                table: "Services");

            migrationBuilder.DropColumn(
                name: "PreferredAccounts",
                table: "Services");

            migrationBuilder.DropColumn(
                name: "ExternalSystemId",
                table: "SecurityRoles");

            migrationBuilder.DropColumn(
                name: "GroupId",
                table: "Processes");

            migrationBuilder.DropColumn(
                name: "LastActiveUser",
                table: "Processes");
        }
    }
}
