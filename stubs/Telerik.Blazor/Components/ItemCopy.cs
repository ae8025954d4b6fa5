// Stand-in for Telerik UI for Blazor: the copy of a row that the grid and list view edit, so Cancel leaves the
// row as it was.
namespace Telerik.Blazor.Components
{
    internal static class ItemCopy
    {
        /// <summary>A clone, or a new instance with the public read/write properties copied; the item itself when it has no parameterless constructor.</summary>
        public static T Of<T>(T item)
        {
            if (item is ICloneable cloneable)
            {
                return (T)cloneable.Clone();
            }
            var type = item?.GetType() ?? typeof(T);
            if (item == null || type.GetConstructor(Type.EmptyTypes) == null)
            {
                return item;
            }
            var copy = (T)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                property.SetValue(copy, property.GetValue(item));
            }
            return copy;
        }
    }
}
