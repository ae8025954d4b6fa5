/*
 * Wraps one MailAccountUser for editing, storing text fields trimmed and keeping the password in
 * line with the Windows authentication flag.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    public class MailAccountUserViewModel : TreeViewItemViewModel
    {
        public MailAccountUserViewModel(MailAccountUser user)
        {
            User = user;
        }
        public MailAccountUser User { get; set; }
        public string UserName
        {
            get => User.UserName;
            set => User.UserName = value?.Trim();
        }
        public string Mailbox
        {
            get => User.Mailbox;
            set => User.Mailbox = value?.Trim();
        }
        public string Description
        {
            get => User.Description;
            set => User.Description = value?.Trim();
        }
        public string PassWord
        {
            get => User.PassWord;
            set
            {
                // Under Windows authentication any input clears the stored password; otherwise
                // null and the "********" mask leave it untouched, so a value equal to the mask
                // never overwrites the real one.
                if (IsWindowsAuthentication)
                    User.PassWord = "";
                else if (value?.Equals("********") == false)
                    User.PassWord = value;

                OnPropertyChanged("PassWord");
            }
        }
        /// <summary>
        /// Held only in this view model and not copied to User.
        /// </summary>
        public bool Enabled { get; set; }
        public bool IsWindowsAuthentication
        {
            get => User.IsWindowsAuthentication;
            // Turning the flag on clears the password first, through the PassWord setter, which
            // also raises its notification.
            set { if (value) PassWord = ""; User.IsWindowsAuthentication = value; }
        }
    }
}
