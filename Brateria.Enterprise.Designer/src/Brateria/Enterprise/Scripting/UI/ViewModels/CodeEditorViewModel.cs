using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Scripting.UI.ViewModels
{
    /// <summary>
    /// The text of the code editor, with the caret moves its callers ask for (a found text, a line of a compile error)
    /// and the C# formatting of the whole text.
    /// </summary>
    public class CodeEditorViewModel : ViewModelBase
    {
        private string _text;
        private DelegateCommand _formatDocumentCommand;

        public CodeEditorViewModel(string text)
        {
            _text = text;
        }

        /// <summary>Raised with the start and length of the text to select and bring into view.</summary>
        public event Action<int, int> SelectionRequested;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        public DelegateCommand FormatDocumentCommand => _formatDocumentCommand ??= new DelegateCommand(
            _ => Text = CSharpSyntaxTree.ParseText(Text).GetRoot().NormalizeWhitespace().ToFullString());

        /// <summary>Selects the first occurrence of the text; false when the text does not occur.</summary>
        public bool SearchText(string text)
        {
            var index = string.IsNullOrEmpty(text) ? -1 : Text.IndexOf(text, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            SelectionRequested?.Invoke(index, text.Length);
            return true;
        }

        /// <summary>Puts the caret at the start of the zero-based line.</summary>
        public void ScrollToLine(int line)
        {
            var index = 0;
            for (var i = 0; i < line && index >= 0; i++)
            {
                index = Text.IndexOf('\n', index);
                index = index < 0 ? -1 : index + 1;
            }

            SelectionRequested?.Invoke(Math.Max(index, 0), 0);
        }
    }
}
