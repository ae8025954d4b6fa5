using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    public partial class AnoEntMerge : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This foreign key goes first, because SQL Server refuses to drop ExternalSystems
            // while SecurityRoles still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_SecurityRoles_ExternalSystems_ExternalSystemId",
                table: "SecurityRoles");

            migrationBuilder.DropTable(
                name: "Certificates");

            migrationBuilder.DropTable(
                name: "ExternalSystemTenants");

            migrationBuilder.DropTable(
                name: "RefreshTokens");

            migrationBuilder.DropTable(
                name: "ExternalSystems");

            // The index must be removed before ExternalSystemId is dropped, since SQL Server will
            // not drop a column that an index depends on.
            migrationBuilder.DropIndex(
                name: "IX_SecurityRoles_ExternalSystemId",
                table: "SecurityRoles");

            // This and the following column drops discard the stored values for good.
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
