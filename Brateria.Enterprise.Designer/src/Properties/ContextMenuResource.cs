namespace Brateria.Enterprise.Designer.Properties
{
    /// <summary>
    /// The commands of the explorers' context menus (the parameter a menu item hands to RunContext).
    /// </summary>
    public static class ContextMenuResource
    {
        public const string ADD = nameof(ADD);
        public const string COPY = nameof(COPY);
        public const string PASTE = nameof(PASTE);
        public const string REMOVE = nameof(REMOVE);
        public const string EDIT = nameof(EDIT);
        public const string EDITNOCONNECT = nameof(EDITNOCONNECT);
    }
}
