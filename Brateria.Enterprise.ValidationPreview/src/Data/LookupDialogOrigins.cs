namespace Brateria.Enterprise.ValidationPreview.Data
{
    /// <summary>
    /// What opened the lookup dialog: a database lookup button, a script or a lookup validation
    /// rule.
    /// </summary>
    public enum LookupDialogOrigins
    {
        Database,
        Script,
        ValidationRule
    }
}
