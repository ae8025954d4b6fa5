/*
 * An Entity Framework Core migration that adds two SQL Server tables. One holds templates tied to
 * a project and a locator. The other holds fields that belong to a template and record a box on a
 * page, plus anchor text and anchor distances. Up creates the parent table first so the child's
 * foreign key has a target, then adds the indexes. The unique indexes allow only one template per
 * locator and string, and only one field per field id within a template.
 */
namespace Brateria.Enterprise.Structures.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1014 // Mark assemblies with CLSCompliant

/// <inheritdoc />
public partial class AddTrainingTemplateStore : Migration
{
    /// <inheritdoc />
    /// <remarks>The inverse of Down, on the model of SqlDbContext.</remarks>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // TemplateString is limited to nvarchar(450) rather than max because it is a key column of
        // a unique index below, and SQL Server cannot use an nvarchar(max) column as an index key.
        migrationBuilder.CreateTable(
            name: "TrainingTemplates",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                ProjectId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                LocatorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                TemplateString = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
            },
            constraints: table =>
            {
                // The identity annotation "1, 1" makes the database assign Id values starting at 1
                // and stepping by 1, so inserts leave Id unset.
                table.PrimaryKey("PK_TrainingTemplates", x => x.Id);
            });

        // This table is created second because its foreign key references TrainingTemplates, which
        // must already exist.
        migrationBuilder.CreateTable(
            name: "TrainingFields",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                TemplateId = table.Column<int>(type: "int", nullable: false),
                FieldId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                FieldName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ChangedCntr = table.Column<int>(type: "int", nullable: false),
                Left = table.Column<double>(type: "float", nullable: false),
                Top = table.Column<double>(type: "float", nullable: false),
                Width = table.Column<double>(type: "float", nullable: false),
                Height = table.Column<double>(type: "float", nullable: false),
                Page = table.Column<int>(type: "int", nullable: false),
                AnchorLeft = table.Column<string>(type: "nvarchar(max)", nullable: false),
                AnchorTop = table.Column<string>(type: "nvarchar(max)", nullable: false),
                AnchorRight = table.Column<string>(type: "nvarchar(max)", nullable: false),
                AnchorBottom = table.Column<string>(type: "nvarchar(max)", nullable: false),
                AnchorTopLeft = table.Column<string>(type: "nvarchar(max)", nullable: false),
                AnchorLeftDistance = table.Column<double>(type: "float", nullable: false),
                AnchorTopDistance = table.Column<double>(type: "float", nullable: false),
                AnchorRightDistance = table.Column<double>(type: "float", nullable: false),
                AnchorBottomDistance = table.Column<double>(type: "float", nullable: false),
                AnchorTopLeftDistanceX = table.Column<double>(type: "float", nullable: false),
                AnchorTopLeftDistanceY = table.Column<double>(type: "float", nullable: false),
                DateCreated = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TrainingFields", x => x.Id);
                // With cascade delete, removing a template row also removes every field row
                // pointing at it.
                table.ForeignKey(
                    name: "FK_TrainingFields_TrainingTemplates_TemplateId",
                    column: x => x.TemplateId,
                    principalTable: "TrainingTemplates",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A FieldId may repeat across templates but not within one: template 3 with field G twice
        // fails, while templates 3 and 4 each holding G succeed.
        migrationBuilder.CreateIndex(
            name: "IX_TrainingFields_TemplateId_FieldId",
            table: "TrainingFields",
            columns: new[] { "TemplateId", "FieldId" },
            unique: true);

        // ProjectId is not part of this key, so the same locator and string cannot appear twice
        // even under different projects.
        migrationBuilder.CreateIndex(
            name: "IX_TrainingTemplates_LocatorId_TemplateString",
            table: "TrainingTemplates",
            columns: new[] { "LocatorId", "TemplateString" },
            unique: true);

        // This index is not unique, so many templates can share one project.
        migrationBuilder.CreateIndex(
            name: "IX_TrainingTemplates_ProjectId",
            table: "TrainingTemplates",
            column: "ProjectId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Fields are dropped first, since their foreign key would otherwise block dropping
        // TrainingTemplates.
        migrationBuilder.DropTable(
            name: "TrainingFields");

        migrationBuilder.DropTable(
            name: "TrainingTemplates");
    }
}
