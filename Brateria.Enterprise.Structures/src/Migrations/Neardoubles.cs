/*
 * Adds columns to ExtInfos and creates two lookup tables keyed by document id. ExactMatchDocuments
 * holds hashes of normalized and raw text per dossier. NearDoubleDocuments holds two 64-bit
 * signatures per document, each split by the database into four 16-bit bands that are indexed
 * within a dossier. Up creates the columns, then the tables, then the indexes that depend on those
 * tables, and Down removes the tables first and the added ExtInfos columns after.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brateria.Enterprise.Structures.DbContexts;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    public partial class Neardoubles : Migration
    {
        /// <summary>
        /// The ExtInfos columns added here are independent of the two new tables, since no foreign
        /// key links them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that may already hold rows needs a default,
            // so every existing ExtInfos row gets GroupId 0. The two length columns below use 0 in
            // the same way.
            migrationBuilder.AddColumn<int>(
                name: "GroupId",
                table: "ExtInfos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Left nullable because existing ExtInfos rows have no hash to fill in, and no default
            // is given. The 64-character limit matches the hash columns in ExactMatchDocuments.
            migrationBuilder.AddColumn<string>(
                name: "NormalizedTextHash",
                table: "ExtInfos",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "NormalizedTextLength",
                table: "ExtInfos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OriginalTextLength",
                table: "ExtInfos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Both hash columns are required here, unlike in ExtInfos, so a row can only be
            // inserted once both hashes are known. CreatedAt falls back to the server's UTC clock
            // when an insert leaves it out.
            migrationBuilder.CreateTable(
                name: "ExactMatchDocuments",
                columns: table => new
                {
                    DocId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DossierId = table.Column<long>(type: "bigint", nullable: false),
                    NormalizedTextHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    RawTextHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    OriginalTextLength = table.Column<int>(type: "int", nullable: false),
                    NormalizedTextLength = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExactMatchDocuments", x => x.DocId);
                });

            // The Band columns are stored computed columns. For non-negative values, dividing by 2
            // to the power 16, 32 or 48 shifts right by that many bits, and masking with 0xFFFF
            // keeps the low 16 bits. For example, Sig64 = 0x0001000200030004 gives Band0 = 4,
            // Band1 = 3, Band2 = 2 and Band3 = 1. Each band ranges from 0 to 65535, so it fits in
            // INT. Two signatures that differ in at most three bits must agree on at least one of
            // the four bands.
            migrationBuilder.CreateTable(
                name: "NearDoubleDocuments",
                columns: table => new
                {
                    DocId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DossierId = table.Column<long>(type: "bigint", nullable: false),
                    Sig64 = table.Column<long>(type: "bigint", nullable: false),
                    Sig64Raw = table.Column<long>(type: "bigint", nullable: false),
                    DocLen = table.Column<int>(type: "int", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                    Band0 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, (Sig64 & 0xFFFF))", stored: true),
                    Band1 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),16)) & 0xFFFF))", stored: true),
                    Band2 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),32)) & 0xFFFF))", stored: true),
                    Band3 = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64 / POWER(CAST(2 AS BIGINT),48)) & 0xFFFF))", stored: true),
                    Band0Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ( Sig64Raw & 0xFFFF))", stored: true),
                    Band1Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),16)) & 0xFFFF))", stored: true),
                    Band2Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),32)) & 0xFFFF))", stored: true),
                    Band3Raw = table.Column<int>(type: "int", nullable: false, computedColumnSql: "CONVERT(INT, ((Sig64Raw / POWER(CAST(2 AS BIGINT),48)) & 0xFFFF))", stored: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NearDoubleDocuments", x => x.DocId);
                });

            // A single-column index on CreatedAt, which supports filtering or ordering
            // ExactMatchDocuments rows by insert time.
            migrationBuilder.CreateIndex(
                name: "IX_ExactMatchDocuments_CreatedAt",
                table: "ExactMatchDocuments",
                column: "CreatedAt");

            // The included columns let a query on DossierId read the lengths and CreatedAt from
            // the index alone, without a lookup into the table.
            migrationBuilder.CreateIndex(
                name: "IX_ExactMatchDocuments_DossierId",
                table: "ExactMatchDocuments",
                column: "DossierId")
                .Annotation("SqlServer:Include", new[] { "OriginalTextLength", "NormalizedTextLength", "CreatedAt" });

            // Because this index is unique, a second row in the same dossier with an equal
            // normalized hash is rejected by the database. The same hash may still appear in
            // different dossiers.
            migrationBuilder.CreateIndex(
                name: "IX_ExactMatches_DossierHash_Unique",
                table: "ExactMatchDocuments",
                columns: new[] { "DossierId", "NormalizedTextHash" },
                unique: true);

            // The raw hash has its own uniqueness rule, so an insert fails if either the
            // normalized hash or the raw hash is already present for that dossier.
            migrationBuilder.CreateIndex(
                name: "IX_ExactMatches_DossierRawHash_Unique",
                table: "ExactMatchDocuments",
                columns: new[] { "DossierId", "RawTextHash" },
                unique: true);

            // There are eight band indexes, one for each band of each signature, and each leads
            // with DossierId. Each index includes the full signature it was cut from, plus DocLen
            // and CreatedAt. A query that matches a band value within a dossier can therefore
            // compare whole signatures from the index without reading the table.
            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band0",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band0" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band0Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band0Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band1",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band1" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band1Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band1Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band2",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band2" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band2Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band2Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band3",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band3" })
                .Annotation("SqlServer:Include", new[] { "Sig64", "DocLen", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_NearDoubleDocuments_DossierId_Band3Raw",
                table: "NearDoubleDocuments",
                columns: new[] { "DossierId", "Band3Raw" })
                .Annotation("SqlServer:Include", new[] { "Sig64Raw", "DocLen", "CreatedAt" });
        }

        /// <summary>
        /// Down undoes Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so the indexes created in Up need no
            // separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "ExactMatchDocuments");

            migrationBuilder.DropTable(
                name: "NearDoubleDocuments");

            // Dropping these columns discards whatever GroupId, hash and length values were
            // written to ExtInfos after Up ran.
            migrationBuilder.DropColumn(
                name: "GroupId",
                table: "ExtInfos");

            migrationBuilder.DropColumn(
                name: "NormalizedTextHash",
                table: "ExtInfos");

            migrationBuilder.DropColumn(
                name: "NormalizedTextLength",
                table: "ExtInfos");

            migrationBuilder.DropColumn(
                name: "OriginalTextLength",
                table: "ExtInfos");
        }
    }
}
