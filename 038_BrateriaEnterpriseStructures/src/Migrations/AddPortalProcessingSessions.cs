using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    public partial class AddPortalProcessingSessions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops commands before sessions, so any reference from commands to sessions is gone
            // first.
            migrationBuilder.DropTable(
                name: "PortalProcessingCommands");

            migrationBuilder.DropTable(
                name: "PortalProcessingSessions");
        }
    }
}
