/*
 * Adds two SQL Server tables: processing sessions, each tied by a foreign key to a row in
 * Processes, and the commands recorded for each session. Up builds the session table first, then
 * the command table that references it, then the indexes. Down drops the tables in the reverse
 * order. The Processes table, with an int Id key, must already exist before Up runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    public partial class AddPortalProcessingSessions : Migration
    {
        /// <inheritdoc />
        /// <remarks>The inverse of Down, on the model of SqlDbContext.</remarks>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id has neither a default nor an identity annotation, so every insert must supply its
            // own Guid. ClosedUtc is the only nullable column; every string and time column is
            // required.
            migrationBuilder.CreateTable(
                name: "PortalProcessingSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProcessId = table.Column<int>(type: "int", nullable: false),
                    Module = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    OwnerInstanceId = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    Revision = table.Column<long>(type: "bigint", nullable: false),
                    CheckpointRevision = table.Column<long>(type: "bigint", nullable: false),
                    UserExternalId = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    UserDisplayName = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    CheckpointPath = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastHeartbeatUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LeaseExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ClosedUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PortalProcessingSessions", x => x.Id);
                    // Cascade delete: removing a Processes row removes its sessions, and through
                    // the command table's own cascade it removes their commands as well.
                    table.ForeignKey(
                        name: "FK_PortalProcessingSessions_Processes_ProcessId",
                        column: x => x.ProcessId,
                        principalTable: "Processes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table must be created after PortalProcessingSessions, because its foreign key
            // points there. Id is an identity column that starts at 1 and steps by 1, so the
            // database assigns it and inserts must leave it out.
            migrationBuilder.CreateTable(
                name: "PortalProcessingCommands",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CommandId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Revision = table.Column<long>(type: "bigint", nullable: false),
                    CommandType = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PayloadJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PortalProcessingCommands", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PortalProcessingCommands_PortalProcessingSessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "PortalProcessingSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique per session: a second insert with the same CommandId in session A fails with
            // a key violation. The same CommandId can still be stored under a different session B.
            migrationBuilder.CreateIndex(
                name: "IX_PortalProcessingCommands_SessionId_CommandId",
                table: "PortalProcessingCommands",
                columns: new[] { "SessionId", "CommandId" },
                unique: true);

            // Each revision number can appear at most once within a session, so two commands with
            // Revision 5 in one session conflict. Because SessionId is the leading column, this
            // index also serves lookups through the SessionId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_PortalProcessingCommands_SessionId_Revision",
                table: "PortalProcessingCommands",
                columns: new[] { "SessionId", "Revision" },
                unique: true);

            // A non-unique index, so many sessions may share the same expiry time.
            migrationBuilder.CreateIndex(
                name: "IX_PortalProcessingSessions_LeaseExpiresUtc",
                table: "PortalProcessingSessions",
                column: "LeaseExpiresUtc");

            // A non-unique index whose leading ProcessId column also covers lookups through the
            // ProcessId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_PortalProcessingSessions_ProcessId_Status",
                table: "PortalProcessingSessions",
                columns: new[] { "ProcessId", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Commands go first. While their foreign key to PortalProcessingSessions still exists,
            // that table cannot be dropped.
            migrationBuilder.DropTable(
                name: "PortalProcessingCommands");

            migrationBuilder.DropTable(
                name: "PortalProcessingSessions");
        }
    }
}
