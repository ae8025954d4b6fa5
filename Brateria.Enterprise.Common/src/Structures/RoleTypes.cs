namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of a SecurityRole: the roles made on the roles page (Security, also named Module,
    /// Functional, User and NonAdmin) or a department.
    /// </summary>
    public enum RoleTypes
    {
        Security = 0,
        Department = 1
    }
}
