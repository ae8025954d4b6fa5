using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Scripting.UI.ViewModels
{
    /// <summary>
    /// The editor of one script of the script project: its text is edited in CodeEditorVm, and Document gives the
    /// script document with that text, as ScriptHandler.DocumentSave takes it.
    /// </summary>
    public class ScriptEditorViewModel : ViewModelBase
    {
        private readonly Document _document;

        public ScriptEditorViewModel(Document document, string folderName)
        {
            _document = document;
            FolderName = folderName;
            CodeEditorVm = new CodeEditorViewModel(document?.GetTextAsync().Result.ToString() ?? string.Empty);
        }

        public string FolderName { get; }

        public CodeEditorViewModel CodeEditorVm { get; }

        public Document Document => _document?.WithText(SourceText.From(CodeEditorVm.Text));

        public string GetDocumentText() => CodeEditorVm.Text;
    }
}
