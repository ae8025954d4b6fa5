using Brateria.Enterprise.Scripting;
using System;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// A ViewModel for the ScriptName dialog.
    /// </summary>
    public class ScriptNameDialogViewModel : ViewModelBase
    {
        #region Members and Properties

        private string _scriptName;
        private DelegateCommand _saveNameCommand;

        /// <summary>
        /// Gets or sets the title of the dialog.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the body msg of the dialog.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the scrip tname.
        /// </summary>
        public string ScriptName {
            get { return _scriptName; } 
            set { _scriptName = value; 
                OnPropertyChanged("ScriptName");
                // IsNameValid depends on the name, so it is raised together with it for bindings.
                OnPropertyChanged("IsNameValid");
            }
        }
        
        /// <summary>
        /// Delegate command used to handle SaveName command.
        /// </summary>
        public DelegateCommand SaveNameCommand => _saveNameCommand ?? (_saveNameCommand = new DelegateCommand(
            p => SaveName((RadWindow)p),
            p => IsNameValid)
            );

        #endregion Members and Properties

        #region Methods

        /// <summary>
        /// Initializes a new instance of the ScriptNameDialogViewModel class.
        /// </summary>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="oldName">The old script name.</param>
        public ScriptNameDialogViewModel(string title, string oldName)
        {
            // Assigned through the property, so the initial name raises the same notifications as
            // a typed one.
            ScriptName = oldName;
            Title = title;
        }

        /// <summary>
        /// Save the scriptname.
        /// </summary>
        /// <param name="w">the window</param>
        protected void SaveName(RadWindow w)
        {
            // Re-checked so a direct call cannot accept an invalid name. The window then stays
            // open.
            if (IsNameValid)
            {
                w.DialogResult = true;
                w.Close();
            }
        }

        public bool IsNameValid
        {
            get
            {
                // Blank names fail before ScriptHandler is queried. A name must be a valid class
                // name that no existing class already uses.
                if (string.IsNullOrWhiteSpace(_scriptName)) return false;
                if (ScriptHandler.ClassNameExists(_scriptName) || !ScriptHandler.IsValidClassName(_scriptName)) return false;

                return true;
            }
        }
        #endregion Methods
    }
}
