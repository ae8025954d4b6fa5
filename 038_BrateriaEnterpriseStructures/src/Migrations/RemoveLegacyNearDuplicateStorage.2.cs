using Microsoft.EntityFrameworkCore.Infrastructure;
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
    }
}
