/*
 * Front for four format-specific sanitizers (HTML, Word, Excel, PowerPoint) that share one
 * SanitizationContext holding the progress sink, process id, sanitation mode and safe-mode flag.
 * The constructor builds the sanitizers before probing Aspose so the probe can report through the
 * context. In safe mode the probe runs through SafeExecute, and otherwise its failure propagates
 * out of the constructor. Each public Sanitize method passes its arguments straight to its
 * sanitizer and returns that sanitizer's string.
 */
using Aspose.Cells;
using Aspose.Slides;
using Aspose.Slides.Export;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Cells.Drawing;
using Brateria.Enterprise.Common.FileSanitizers;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common
{
  public class FileSanitizer
  {
    /// <summary>
    /// Levels handed to every sanitizer through the shared context, where the sanitizers decide
    /// what each level does.
    /// </summary>
    public enum SanitationModes
    {
      High,
      Medium,
      Low,
      None
    }

    private readonly SanitizationContext _ctx;
    private readonly HtmlSanitizer _html;
    private readonly DocumentSanitizer _document;
    private readonly WorkbookSanitizer _workbook;
    private readonly PresentationSanitizer _presentation;

    public FileSanitizer(
        IProgress<ProgressMessage>? progress,
        int processId,
        SanitationModes sanitationMode,
        bool safeMode = false)
    {
      _ctx = new SanitizationContext(progress, processId, sanitationMode, safeMode);
      _html = new HtmlSanitizer(_ctx);
      _document = new DocumentSanitizer(_ctx);
      _workbook = new WorkbookSanitizer(_ctx);
      _presentation = new PresentationSanitizer(_ctx);

      // Validate Aspose initialization after sanitizers are ready to use Report().
      if (safeMode)
      {
        _ctx.SafeExecute(CheckAsposeInitialization, "Aspose initialization check");
      }
      else
      {
        CheckAsposeInitialization();
      }
    }

    private void CheckAsposeInitialization()
    {
      try
      {
        // Construct an empty document of each type (no file sanitization performed)
        // just to prove the Aspose libraries are loadable from the runtime.
        using var workbook = new Workbook();
        using var presentation = new Presentation();

        _ctx.Report("Aspose libraries initialized successfully", ProgressTypes.Normal);
      }
      catch (Exception ex)
      {
        // A failure is reported as an Error progress message and then rethrown, unless the context
        // is in safe mode, in which case the report is the only effect.
        _ctx.Report("Warning: Aspose library initialization issue: " + ex.Message, ProgressTypes.Error);
        if (!_ctx.SafeMode) throw;
      }
    }

    public string SanitizePresentation(string fileName) => _presentation.SanitizePresentation(fileName);

    public string SanitizeWorkbook(string fileName) => _workbook.SanitizeWorkbook(fileName);

    public string SanitizeDocument(string fileName) => _document.SanitizeDocument(fileName);

    public string SanitizeHtml(string htmlContent, bool isFile = false) => _html.SanitizeHtml(htmlContent, isFile);
  }
}
