using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Designer.Views.Dialogs;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// A ViewModel for the script editor dialog.
    /// </summary>
    public class ScriptEditorDialogViewModel : ViewModelBase
    {
        #region Properties

        private KeyValuePair<string, string> _selectedEvent = new KeyValuePair<string, string>();
        private DelegateCommand _saveCommand;
        private DelegateCommand _saveAsCommand;

        /// <summary>
        /// When true, Save calls ScriptHandler.DocumentSave.
        /// </summary>
        public bool PersistDocumentOnSave { get; set; } = true;

        /// <summary>
        /// Initializes a new instance of the ScriptEditorDialogViewModel class.
        /// </summary>
        /// <param name="scriptName">The name of the script file.</param>
        /// <param name="folderName">The folder where the script is located.</param>
        /// <param name="defaultScript">If non-empty, will be used as the generated script, instead of just generating a new script.</param>
        public ScriptEditorDialogViewModel(string scriptName, string folderName, string defaultScript)
        {
            // The editor keeps folderName, and EventsList reads it back from there.
            ScriptEditorVm = new ScriptEditorViewModel(ScriptHandler.GenerateEditor(scriptName, folderName, defaultScript), folderName);
            ScriptName = scriptName;
            SaveAsVisibility = Visibility.Visible;
            TestScriptVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Gets or sets the name of the script file.
        /// </summary>
        public string ScriptName { get; set; }

        /// <summary>
        /// Gets or sets the visibility of the save as button.
        /// </summary>
        public Visibility SaveAsVisibility { get; set; }

        /// <summary>
        /// Gets or sets the visibility of the test button.
        /// </summary>
        public Visibility TestScriptVisibility { get; set; }

        /// <summary>
        /// Gets or sets the ViewModel for the script editor control.
        /// </summary>
        public ScriptEditorViewModel ScriptEditorVm { get; set; }

        /// <summary>
        /// Gets or sets the event to add to the script file.
        /// </summary>
        public KeyValuePair<string, string> SelectedEvent
        {
            get { return _selectedEvent; }
            set
            {
                _selectedEvent = value;
                // A method is inserted only when the event key is not found in the document, so
                // choosing an event twice does not duplicate it.
                if (!ScriptEditorVm.CodeEditorVm.SearchText(value.Key))
                {
                    // Value holds the method signature, and an empty body is appended to it.
                    ScriptHandler.AddOverrideMethod(ScriptEditorVm.Document, value.Value + "{ }");
                    // Formatting runs before the search, so the cursor lands on the reformatted
                    // text.
                    ScriptEditorVm.CodeEditorVm.FormatDocumentCommand.Execute(null);
                    ScriptEditorVm.CodeEditorVm.SearchText(value.Value); // sets the cursor where the event is stuffed
                }
            }
        }

        /// <summary>
        /// Queried from ScriptHandler on every read, not cached.
        /// </summary>
        public Dictionary<string, string> EventsList => ScriptHandler.GetAllMethods(ScriptEditorVm.FolderName);

        /// <summary>
        /// Delegate command used to handle save command.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ??= new DelegateCommand(
            p => Save((RadWindow)p),
            p => true
            );

        /// <summary>
        /// Delegate command used to handle save as command.
        /// </summary>
        public DelegateCommand SaveAsCommand => _saveAsCommand ??= new DelegateCommand(
            p => SaveAs((RadWindow)p),
            p => true
            );

        #endregion Properties

        #region Methods
        /// <summary>
        /// Save the script to the file.
        /// </summary>
        /// <param name="w">The window.</param>
        protected void Save(RadWindow w)
        {
            // When false, the document is not written here, but the dialog still closes with a
            // true result.
            if (PersistDocumentOnSave)
            {
                ScriptHandler.DocumentSave(ScriptEditorVm.Document);
            }

            // A null window is accepted. The document is then saved without closing anything.
            if (w != null)
            {
                w.DialogResult = true;
                w.Close();
            }
        }
            
        protected void SaveAs(RadWindow w)
        {
            // Suggests the current name. The name dialog rejects names that are blank, already
            // used or not valid class names.
            var snd = new ScriptNameDialogViewModel("Save script as", ScriptName);
            var dialog_sna = new Views.Dialogs.ScriptNameDialog() { Owner = w, DataContext = snd };
            dialog_sna.ShowDialog();
            // Cancelling the name dialog saves nothing and leaves the editor open.
            if (dialog_sna.DialogResult.GetValueOrDefault())
            {
                // Save As always writes, regardless of PersistDocumentOnSave. ScriptName here
                // keeps the old name.
                ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, snd.ScriptName);
                if (w != null)
                {
                    w.DialogResult = true;
                    w.Close();
                }
            }
        }
        #endregion Methods
    }
}
