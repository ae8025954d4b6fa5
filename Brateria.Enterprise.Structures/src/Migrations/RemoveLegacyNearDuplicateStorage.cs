/*
 * Drops the NearDoubleDocuments table when applied, and on rollback rebuilds it with the same
 * columns, primary key and eight covering indexes. Down recreates only the schema, so rows deleted
 * by Up are not brought back. The rebuilt table stores two 64-bit signatures per document, Sig64
 * and Sig64Raw. Stored computed columns split each signature into four 16-bit bands, and each band
 * gets its own index paired with DossierId.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Brateria.Enterprise.Structures.DbContexts;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqlDbContext))]
    [Migration("20261012113002_RemoveLegacyNearDuplicateStorage")]
    public partial class RemoveLegacyNearDuplicateStorage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop the legacy near-duplicate table outright.
            migrationBuilder.DropTable(
                name: "NearDoubleDocuments");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Recreates the table and its indexes as they were before this migration.
            migrationBuilder.CreateTable(
                name: "NearDoubleDocuments",
                columns: table => new
                {
                    DocId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Band0 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, (Sig64 & 0xFFFF))", stored: true),
                    Band0Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ( Sig64Raw & 0xFFFF))", stored: true),
                    Band1 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),16)) & 0xFFFF))", stored: true),
                    Band1Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),16)) & 0xFFFF))", stored: true),
                    Band2 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),32)) & 0xFFFF))", stored: true),
                    Band2Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),32)) & 0xFFFF))", stored: true),
                    Band3 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),48)) & 0xFFFF))", stored: true),
                    Band3Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),48)) & 0xFFFF))", stored: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                    DocLen = table.Column<int>(type: "int", nullable: true),
                    DossierId = table.Column<long>(type: "bigint", nullable: false),
                    Sig64 = table.Column<long>(type: "bigint", nullable: false),
                    Sig64Raw = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // DocId alone is the key, so a document has at most one row and therefore one
                    // Sig64 and one Sig64Raw value.
                    table.PrimaryKey("PK_NearDoubleDocuments", x => x.DocId);
                });

            // Keys on DossierId first, so a lookup stays within one dossier, then on a band value;
            // the included Sig64, DocLen and CreatedAt let such a query read those values from the
            // index without visiting the table rows.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band0",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band0" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            // Same shape as the index above but over the raw band, including Sig64Raw instead of
            // Sig64 so queries on the raw signature are covered too.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band0Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band0Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            // Band1 is bits 16 to 31 of Sig64: for Sig64 = 0x0001000200030004, dividing by 2^16
            // gives 0x000100020003 and masking with 0xFFFF leaves 3, while Band0 would be 4, Band2
            // 2 and Band3 1.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band1",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band1" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            // Raw counterpart of Band1, taken from bits 16 to 31 of Sig64Raw.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band1Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band1Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            // Band2 comes from dividing Sig64 by 2^32 before the same 16-bit mask, giving bits 32
            // to 47.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band2",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band2" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            // Raw counterpart of Band2, built from Sig64Raw the same way.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band2Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band2Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            // Band3 divides by 2^48, so for a non-negative signature only its top 16 bits remain
            // before the mask.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band3",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band3" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            // With this one, every band of both signatures has its own (DossierId, band) index,
            // four for Sig64 and four for Sig64Raw.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band3Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band3Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });
        }
    }
}
