namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of settings component held by a ComponentBlob. Stored as a number.
    /// </summary>
    public enum ComponentBlobTypes
    {
        StufImportSettings = 0
    }
}
