namespace Brateria.Enterprise.Structures.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1014 // Mark assemblies with CLSCompliant

/// <inheritdoc />
public partial class AddTrainingTemplateStore : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Fields go first because SQL Server won't drop a table still referenced by a foreign key.
        migrationBuilder.DropTable(
            name: "TrainingFields");

        migrationBuilder.DropTable(
            name: "TrainingTemplates");
    }
}
