/*
 * Moves role-based inventory access labels into their own tables. Up adds a flag column to
 * SelectionListInventories, creates a label table and a table linking role, inventory and label,
 * indexes both, then fills them from SecurityRoles and SecurityRoleInventories. The raw SQL runs
 * after both CreateTable calls because it inserts into those tables. Down removes the same objects
 * in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brateria.Enterprise.Structures.DbContexts;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqlDbContext))]
    [Migration("20261010132729_InventoryAccessLabels")]
    public partial class InventoryAccessLabels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get false, since the column is non-nullable and takes the default.
            migrationBuilder.AddColumn<bool>(
                name: "AccessLabelsInitialized",
                table: "SelectionListInventories",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The binary collation compares names exactly, so "Ops" and "ops" become separate
            // labels.
            migrationBuilder.CreateTable(
                name: "InventoryAccessLabels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    InventoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false, collation: "Latin1_General_100_BIN2")
                },
                constraints: table =>
                {
                });

            migrationBuilder.CreateTable(
                name: "SecurityRoleInventoryLabels",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "int", nullable: false),
                    InventoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LabelId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                });

            // Unique, so a name appears at most once per inventory; the backfill's DISTINCT keeps
            // it from colliding.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryAccessLabels_InventoryId_Name",
                table: "InventoryAccessLabels",
                columns: new[] { "InventoryId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRoleInventoryLabels_LabelId_InventoryId",
                table: "SecurityRoleInventoryLabels",
                columns: new[] { "LabelId", "InventoryId" });

            // The first statement makes one label per distinct inventory and role-label pair,
            // skipping null or blank labels; two roles labelled "Ops" on one inventory give one
            // row. The second links each role grant to the label with its role's name in that
            // inventory; grants whose role has no label match nothing and get no link.
            migrationBuilder.Sql(@"INSERT INTO [InventoryAccessLabels] ([Id], [InventoryId], [Name])
SELECT NEWID(), legacy.[InventoryId], legacy.[Name]
FROM (
    SELECT DISTINCT g.[InventoryId], r.[InventoryAccessLabel] COLLATE Latin1_General_100_BIN2 AS [Name]
    FROM [SecurityRoleInventories] g
    INNER JOIN [SecurityRoles] r ON r.[Id] = g.[RoleId]
    WHERE r.[InventoryAccessLabel] IS NOT NULL AND LEN(LTRIM(RTRIM(r.[InventoryAccessLabel]))) > 0
) legacy;
INSERT INTO [SecurityRoleInventoryLabels] ([RoleId], [InventoryId], [LabelId])
SELECT g.[RoleId], g.[InventoryId], l.[Id]
FROM [SecurityRoleInventories] g
INNER JOIN [SecurityRoles] r ON r.[Id] = g.[RoleId]
INNER JOIN [InventoryAccessLabels] l ON l.[InventoryId] = g.[InventoryId]
    AND l.[Name] = r.[InventoryAccessLabel] COLLATE Latin1_General_100_BIN2;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link table is dropped before the label table; Up never changes SecurityRoles, so
            // nothing needs restoring there.
            migrationBuilder.DropTable(
                name: "SecurityRoleInventoryLabels");

            migrationBuilder.DropTable(
                name: "InventoryAccessLabels");

            migrationBuilder.DropColumn(
                name: "AccessLabelsInitialized",
                table: "SelectionListInventories");
        }
    }
}
