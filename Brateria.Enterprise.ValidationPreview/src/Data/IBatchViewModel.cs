namespace Brateria.Enterprise.ValidationPreview.Data
{
    /// <summary>
    /// What the shared batch dialogs (fields collection, batch load error) read from the view model
    /// of a batch page.
    /// </summary>
    public interface IBatchViewModel
    {
        bool IsShowBatchFieldsCollectionDialog { get; set; }

        bool IsShowDocumentFieldsCollectionDialog { get; set; }

        List<FieldCollInfo> FieldInfoCollection { get; }

        bool IsShowBatchErrorDialog { get; set; }

        string BatchErrorMessage { get; set; }
    }
}
