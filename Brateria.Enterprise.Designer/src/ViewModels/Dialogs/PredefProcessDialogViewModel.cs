/*
 * Wraps a PredefProcessViewModel for display in a dialog and reuses its header as the dialog
 * title. Saving stores nothing by itself; it only closes the window with a positive dialog result,
 * so any edits stay on the wrapped view model.
 */
using Telerik.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class PredefProcessDialogViewModel : ViewModelBase
    {
        private DelegateCommand _saveCommand;

        public PredefProcessDialogViewModel(PredefProcessViewModel vm)
        {
            PredefProcessVm = vm;
        }

        public PredefProcessViewModel PredefProcessVm { get; set; }
        public string Header => PredefProcessVm.Header;

        /// <summary>
        /// The command is created on first access and reused after that; its parameter must be a
        /// RadWindow, or the cast throws.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ??= new DelegateCommand(
            p => Save((RadWindow)p),
            p => true
            );

        protected void Save(RadWindow w)
        {
            w.DialogResult = true;
            w.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
        }
    }
}
