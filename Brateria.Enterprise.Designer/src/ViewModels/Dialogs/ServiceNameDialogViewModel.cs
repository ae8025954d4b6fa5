using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{

    /// <summary>
    /// Holds the name entered in the service naming dialog. Name raises no change notification, so
    /// values set from code after binding are not shown in the view.
    /// </summary>
    public class ServiceNameDialogViewModel : ViewModelBase
    {
        #region Members
        private DelegateCommand _createServiceCommand;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor with references
        /// </summary>
        /// <param name="name">Default application name</param>
        public ServiceNameDialogViewModel(string name)
        {
            Name = name;
        }

        #endregion
        #region IDefinition Members

        #region Properties       

        /// <summary>
        /// Gets or sets the application name which will be created
        /// </summary>
        public string Name { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// Delegate command to create application
        /// </summary>
        public DelegateCommand CreateServiceCommand
        {
            get
            {
                // The command parameter must be the dialog's RadWindow, or the cast fails.
                _createServiceCommand ??= new DelegateCommand(delegate (object p) { CreateService((RadWindow)p); },
                        delegate (object p) { return (true); });

                return _createServiceCommand;
            }
        }
        #endregion

        #endregion


        #region Protected Methods

        /// <summary>
        /// Confirms the entered name and closes the dialog
        /// </summary>
        /// <param name="w">Dialog window to close</param>
        protected void CreateService(RadWindow w)
        {
            // DialogResult true tells the caller that the name was confirmed.
            w.DialogResult = true;
            w.Close();
        }


        #endregion
    }
}
