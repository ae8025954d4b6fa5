using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Structures.Migrations
{
    [DbContext(typeof(SqlDbContext))]
    [Migration("20211221115504_Initial")]
    public partial class Initial : Migration
    {
    }
}
