namespace Brateria.Enterprise.ValidationPreview.Data.Translations
{
    /// <summary>
    /// Names of the page texts; the view models pass nameof(LanguagePack.X) as the key to the
    /// page's localizer, which gives the key back where no resource has it.
    /// </summary>
    public static class LanguagePack
    {
        public const string Message_CloseBatch_Title = "Close batch";
        public const string Message_CloseBatch_Confirm = "All documents are validated. Close the batch?";
        public const string Message_Error_MoveToDocument = "Error moving to the document";
        public const string Move_Next = "Next";
    }
}
