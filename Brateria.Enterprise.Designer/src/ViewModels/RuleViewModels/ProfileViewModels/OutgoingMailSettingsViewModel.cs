using System.Collections.Generic;
using System.Windows;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.AccountConnectionTestViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class OutgoingMailSettingsViewModel : SettingsProfileViewModel
{
    private string _outgoingMailTestTo;
    private List<OutgoingMailConnectionTypeViewModel> _connectionTypeViewModels;
    private DelegateCommand _sendTestMailCommand;

	/// <summary>
	/// Initializes a new instance of the <see cref="OutgoingMailSettingsViewModel"/> class.
	/// </summary>
	/// <param name="selectedProfile">The selected profile.</param>
    /// <param name="parent">The parent.</param>
    public OutgoingMailSettingsViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent)
		: base(selectedProfile, parent)
	{
        // One view model is built per supported connection type, all on the same profile.
        // SelectedConnectionTypeViewModel can only return a type that has an entry in this list.
        ConnectionTypeViewModels.Add(new SmtpViewModel(selectedProfile, OutgoingMailTypes.Smtp));
        ConnectionTypeViewModels.Add(new ExchangeOutViewModel(selectedProfile, OutgoingMailTypes.Exchange));
    }

    /// <summary>
    /// Get outgoing mail types list (outgoing mail connection types enum values).
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> OutgoingMailTypesList => Common.EnumHelper.GetAllValuesAndDescriptions<OutgoingMailTypes>();


    /// <summary>
    /// Gets or sets the selected connection type view model which represents the settings of the chosen connection type.
    /// </summary>
    /// <value>
    /// The selected connection type view model.
    /// </value>
    public OutgoingMailConnectionTypeViewModel SelectedConnectionTypeViewModel
    {
        get
        {
            // The selection is not stored. It is looked up from Settings.ConnectionType on each
            // read, so it follows the profile. It is null when no view model in the list has that
            // type.
            return ConnectionTypeViewModels.Find(i => i.ConnectionType == this.Settings.ConnectionType);
        }
        set
        {
            // Only the connection type is written back to the settings; the chosen view model
            // object itself is not kept.
            this.Settings.ConnectionType = value.ConnectionType;
            OnPropertyChanged("SelectedConnectionTypeViewModel");
        }
    }


    /// <summary>
    /// Gets connection type view model list, which represents the settings of each connection type: SMTP or Exchange.
    /// </summary>
    /// <value>
    /// The connection type view model list.
    /// </value>
    public List<OutgoingMailConnectionTypeViewModel> ConnectionTypeViewModels
    {
        get
        {
            if (_connectionTypeViewModels == null)
            {
                _connectionTypeViewModels = new List<OutgoingMailConnectionTypeViewModel>();
            }

            return _connectionTypeViewModels;
        }
    }


    /// <summary>
    /// Gets or sets the settings.
    /// </summary>
    /// <value>
    /// The settings.
    /// </value>
    public OutgoingMailSettings Settings
	{
		get
		{
			// The profile given to the constructor must be an OutgoingMailSettings. Otherwise
			// every read of Settings throws InvalidCastException.
			return (OutgoingMailSettings)SelectedProfile;
		}
		set
		{
			SelectedProfile = value;
			OnPropertyChanged("Settings");
		}
	}


    /// <summary>
    /// Gets or sets the out going mail test to mail address.
    /// </summary>
    /// <value>
    /// The out going mail test to.
    /// </value>
    public string OutgoingMailTestTo
	{
		get
		{
			return _outgoingMailTestTo;
		}
		set
		{
			_outgoingMailTestTo = value;
			this.OnPropertyChanged("OutgoingMailTestTo");
		}
	}


	/// <summary>
	/// Gets the send test mail command.
	/// </summary>
	/// <value>
	/// The send test mail command.
	/// </value>
	public DelegateCommand SendTestMailCommand
	{
		get
		{
			// The command is created on first access and then reused. Its can-execute always
			// returns true, so the button is never disabled.
			return _sendTestMailCommand ?? (
					   _sendTestMailCommand = new DelegateCommand(p => SendTestMail(), delegate { return true; }
					   )
				   );
		}
	}

	/// <summary>
	/// Sends the test mail.
	/// </summary>
	private void SendTestMail()
	{
        var viewModel = new AccountConnectionTestViewModel(null, null, Core.Settings.AccountTypes.Exchange);
		var window = new AccountConnectionTestView(viewModel);
		// Sending starts with the current settings and the address as typed, before the window is
		// shown.
		viewModel.SendTestMail(Settings, OutgoingMailTestTo);
		window.Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0];
		// Show is modeless, so this method returns without waiting for the test window to close.
		window.Show();
	}
}
