using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brateria.Enterprise.Structures.Migrations
{
    /// <inheritdoc />
    public partial class AnoEntMerge : Migration
    {

    }
}
