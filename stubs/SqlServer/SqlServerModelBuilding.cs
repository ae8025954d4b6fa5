// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: the model-building calls of the Neardoubles migration designer
// (identity columns, index include columns), handed on to their Npgsql counterparts. They are plain static methods,
// as the designer calls them, so they do not compete with Npgsql's extension methods of the same names.
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerModelBuilderExtensions
    {
        public static ModelBuilder UseIdentityColumns(ModelBuilder modelBuilder, long seed = 1, int increment = 1)
            => modelBuilder.UseIdentityByDefaultColumns();
    }

    public static class SqlServerPropertyBuilderExtensions
    {
        public static PropertyBuilder<TProperty> UseIdentityColumn<TProperty>(PropertyBuilder<TProperty> propertyBuilder, long seed = 1, int increment = 1)
            => propertyBuilder.UseIdentityByDefaultColumn().HasIdentityOptions(startValue: seed, incrementBy: increment);
    }

    public static class SqlServerIndexBuilderExtensions
    {
        public static IndexBuilder IncludeProperties(IndexBuilder indexBuilder, params string[] propertyNames)
            => indexBuilder.IncludeProperties(propertyNames);
    }
}
