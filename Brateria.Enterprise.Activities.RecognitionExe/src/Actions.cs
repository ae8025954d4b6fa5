namespace Brateria.Enterprise.Activities.RecognitionExe
{
  /// <summary>
  /// What the program does with its input file (the fourth argument, as a number). The numbers
  /// follow RecogResultTypes: Ocr = 0, Barcode = 1.
  /// </summary>
  public enum Actions
  {
    OcrText = 0,
    Barcode = 1,
    SearchableDocument = 2
  }
}
