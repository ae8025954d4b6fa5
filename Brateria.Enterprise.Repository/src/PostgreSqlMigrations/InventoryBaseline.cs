/*
 * Creates the inventory schema by running a SQL script embedded in the assembly as one raw SQL
 * step; rolling it back is refused.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brateria.Enterprise.Repository.Data;

#nullable disable

namespace Brateria.Enterprise.Repository.PostgreSqlMigrations
{
    /// <inheritdoc />
    public partial class InventoryBaseline : Migration
    {
        /// <summary>
        /// Matches the Migration attribute on the other part of this class, so keep both strings
        /// identical.
        /// </summary>
        public const string Id = "20261014100000_InventoryBaseline";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // If no resource has this exact manifest name, the migration fails here before any SQL
            // runs.
            using var stream = typeof(InventoryBaseline).Assembly.GetManifestResourceStream("Brateria.Inventory.Baseline.sql")
                ?? throw new InvalidOperationException("The embedded Inventory baseline is missing.");
            using var reader = new StreamReader(stream);
            migrationBuilder.Sql(reader.ReadToEnd());
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any revert past this migration therefore fails.
            throw new NotSupportedException("The Inventory baseline cannot be downgraded. Create a separate empty database for a fresh installation.");
        }
    }
}
