/*
 * Concrete SMTP page view model; it adds nothing to the shared outgoing-mail base and only passes
 * the profile and connection type through.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel
{
    public class SmtpViewModel : OutgoingMailConnectionTypeViewModel
    {
        public SmtpViewModel(SettingsProfile profile, OutgoingMailTypes connectionType) : base(profile, connectionType) { }
    }
}
