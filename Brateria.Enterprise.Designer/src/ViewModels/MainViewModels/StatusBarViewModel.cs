/*
 * Shows the latest message in a status bar. The constructor subscribes to the MessageHandler
 * events, and each handler copies the text into Status and sets MessageLevel. Setting MessageLevel
 * also raises a change for Background, so the bound colour is recomputed. The configuration file
 * name and the local host name are exposed for display too.
 */
using System.ComponentModel;
using System.Net;
using System.Windows.Media;
using Brateria.Enterprise.Designer.Styles;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class StatusBarViewModel : ViewModelBase
    {
        private string _messageLevel;
        private string _configurationFile;
        private string _status;

        public StatusBarViewModel()
        {
            // The popup variants drop the header, so only the content reaches the status line.
            Common.UI.Gui.MessageHandler.SendMessage += msg => HandleMessage(msg);
            Common.UI.Gui.MessageHandler.SendPopupMessage += (header, content) => HandleMessage(content);
            Common.UI.Gui.MessageHandler.SendError += msg => HandleError(msg);
            Common.UI.Gui.MessageHandler.SendPopupError += (header, content) => HandleError(content);
            // This is assigned with = rather than +=, so it replaces any handler that
            // SendConfigurationFilename already holds.
            Common.UI.Gui.MessageHandler.SendConfigurationFilename = msg => HandleConfigurationFilename(msg);
            // Gives the level a non-null starting value, because the Background getter calls
            // Equals on it.
            MessageLevel = "";
        }

        private void HandleConfigurationFilename(string msg)
        {
            ConfigurationFile = msg;
        }

        private void HandleError(string msg)
        {
            Status = msg;
            MessageLevel = "Error";
        }

        private void HandleWarning(string msg)
        {
            Status = msg;
            MessageLevel = "Warning";
        }

        private void HandleMessage(string msg)
        {
            Status = msg;
            MessageLevel = "";
        }

        public string ConfigurationFile { get { return _configurationFile; } set { _configurationFile = value; OnPropertyChanged("ConfigurationFile"); } }
        /// <summary>
        /// Read from the local host name on every get; any value set is discarded.
        /// </summary>
        public string ActiveStation { get { return Dns.GetHostName(); } set { } }
        public string Status { get { return _status; } set { _status = value; OnPropertyChanged("Status"); } }

        public string MessageLevel {
            get { return _messageLevel; }
            set
            {
                _messageLevel = value;
                OnPropertyChanged("MessageLevel");
                // Background is derived from the level, so it must be announced again whenever the
                // level changes.
                OnPropertyChanged("Background");
            }
        }

        public string Background
        {
            // Only Error switches to red. Warning and any other level use the palette's accent
            // colour, and the result is returned as a colour string.
            get {
                if (_messageLevel.Equals("Warning")) return Palette.Instance.SolidColorAccent1.ToString();
                if (_messageLevel.Equals("Error")) return Colors.Red.ToString();
                return Palette.Instance.SolidColorAccent1.ToString();
            }
            set { }
        }
    }
}
