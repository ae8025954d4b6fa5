/*
 * Presents one service on one server to the designer UI. It wraps an IServiceHandler built in the
 * constructor and exposes the handler's state, start mode and logon name as bindable properties,
 * alongside values from the Services settings object. Start, stop and synchronize commands are
 * created lazily. They call into the handler, or into a ReportDataHandler for synchronization, and
 * report outcomes through popup messages. UpdateAll asks the handler to refresh and then reports
 * this view model to the supplied progress sink, while Parent supplies the database settings used
 * during synchronization.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Controls;

using System;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class ServiceServerViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every state-related property reads
        /// through it.
        /// </summary>
        private readonly IServiceHandler _service;
        private readonly string _serverName;
        private bool _enableUI;
        private DelegateCommand _startServiceCommand;
        private DelegateCommand _stopServiceCommand;
        private DelegateCommand _synchronizeCommand;

        public ServiceServerViewModel(string servName, string serviceName, Services settings, ServiceViewModel parent)
        {
            Parent = parent;
            // "." is replaced by the licensed server name for display only; the handler created
            // below still receives the raw servName.
            if (servName == ".")
            {
                _serverName = LicenseSettings.ServerName;
            }
            else
            {
                _serverName = servName;
            }
            _service = new ServiceHandlerLocal(servName, serviceName);
            Settings = settings;
        }

        #region Properties
        private Services Settings { get; set; }
        public ServiceViewModel Parent { get; set; }
        public bool IsServiceStateUpdating { get; set; }
        /// <summary>
        /// While the handler has no server state text yet, the connecting message is appended after
        /// the server name instead of the state.
        /// </summary>
        public string ServerName { get { return _serverName + " - " + (string.IsNullOrEmpty(_service.ServerStateString) ? Resources.Message_Connecting : _service.ServerStateString); } }
        public string ServiceDisplayName
        {
            get
            {
                // Whitespace-only display names count as missing, so the service name is shown
                // instead.
                if (string.IsNullOrWhiteSpace(Settings.DisplayName))
                    return _service?.ServiceName;
                return Settings.DisplayName;
            }
        }
        public string ActivatedConfig
        {
            get
            {
                if (Settings.ActivatedProject != null)
                    return Settings.ActivatedProject.Name;
                return "<None>";
            }
        }
        public string ServiceName { get { return _service?.ServiceName; } }
        public ServiceTypes ServiceType { get { return Settings.ServiceType; } }
        public string ServiceStartMode { get { return _service?.StartMode; } }
        public string ServiceStateString { get { return _service?.ServiceStateString; } }
        /// <summary>
        /// Case-sensitive exact match, so a state string such as a pending state matches neither
        /// this nor ServiceRunning, and both can be false at once.
        /// </summary>
        public bool ServiceStopped { get { return _service.ServiceStateString.Equals("Stopped"); } }
        public bool ServiceRunning { get { return _service.ServiceStateString.Equals("Running"); } }
        public string ServiceLogonName { get { return _service?.ServiceLogonName; } }
        public string CredStartMode { get; set; }

        public bool EnableUI
        {
            get
            {
                return _enableUI;
            }
            set
            {
                // Notifies only on an actual change, so setting the same value again raises no
                // event.
                if (_enableUI != value)
                {
                    _enableUI = value;
                    OnPropertyChanged("EnableUI");
                }
            }
        }
        #endregion

        #region Commands

        public DelegateCommand StartServiceCommand
        {
            get
            {
                // Built on first access and cached; the can-execute check only tests _service,
                // which the constructor always assigns.
                if (_startServiceCommand == null)
                    _startServiceCommand = new DelegateCommand((p) => { StartService(); }, (p) => { return _service != null; });
                return _startServiceCommand;
            }
        }

        public DelegateCommand StopServiceCommand
        {
            get
            {
                if (_stopServiceCommand == null)
                    _stopServiceCommand = new DelegateCommand((p) => { StopService(); }, (p) => { return _service != null; });
                return _stopServiceCommand;
            }
        }

        public DelegateCommand SynchronizeCommand
        {
            get
            {
                if (_synchronizeCommand == null)
                    _synchronizeCommand = new DelegateCommand((p) => { SynchronizeService(); }, (p) => { return _service != null; });
                return _synchronizeCommand;
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Start the service
        /// </summary>
        public bool StartService(bool showMessage = true)
        {
            bool success = false;
            try
            {
                // Only Success returns true; codes comparing above Success raise an error popup
                // naming the code, and with showMessage false neither outcome shows anything.
                ServiceErrorCodes result = _service.StartService();
                success = (result == ServiceErrorCodes.Success);
                if (result == ServiceErrorCodes.Success && showMessage)
                    MessageHandler.SendPopupMessage(Resources.Message_StartService_Title, Resources.Message_StartService);
                if (result > ServiceErrorCodes.Success && showMessage)
                    MessageHandler.SendPopupError(Resources.Message_Error_StartService_Title, result.ToString());
                // Raised after every completed handler call, successful or not, so bindings
                // re-read the state string; the exception path skips it.
                OnPropertyChanged("ServiceStateString");
            }
            catch (Exception ex)
            {
                // Exceptions always produce a popup, even when showMessage is false, and the
                // method then returns false.
                MessageHandler.SendPopupError(Resources.Message_Error_StartService_Title, ex.Message + Environment.NewLine + Resources.Message_Error_StartService);
            }
            return success;
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        public bool StopService(bool showMessage = true)
        {
            bool success = false;
            try
            {
                // Same outcome rules as StartService: Success returns true, and higher codes show
                // the code name as an error when showMessage is true.
                ServiceErrorCodes result = _service.StopService();
                success = (result == ServiceErrorCodes.Success);
                if (result == ServiceErrorCodes.Success && showMessage)
                    MessageHandler.SendPopupMessage(Resources.Message_StopService_Title, Resources.Message_StopService);
                if (result > ServiceErrorCodes.Success && showMessage)
                    MessageHandler.SendPopupError(Resources.Message_Error_StopService_Title, result.ToString());
                OnPropertyChanged("ServiceStateString");
            }
            catch (Exception ex)
            {
                // Unlike the start path, the popup shows only the exception message, and it
                // appears regardless of showMessage.
                MessageHandler.SendPopupError(Resources.Message_Error_StopService_Title, ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Synchronizes the service with the database
        /// </summary>
        private void SynchronizeService()
        {
            try
            {
                string serverName = LicenseSettings.ServerName;
                // Matches the licensed server case-insensitively; if none matches, FirstOrDefault
                // yields null and that is passed on as the license.
                var license = LicenseSettings.Servers.FirstOrDefault(p => p.Name.Equals(serverName, StringComparison.InvariantCultureIgnoreCase));
                // Built with null arguments and CancellationToken.None, so synchronization cannot
                // be cancelled from here.
                var handler = new ReportDataHandler(null, null, System.Threading.CancellationToken.None);
                // Database settings come from Parent, so Parent must be set before this runs; any
                // exception ends in the error popup below.
                handler.SynchronizeService(Parent.Settings.DataBaseSettings, Settings, license);
                Common.UI.Gui.MessageHandler.SendPopupMessage("Service synchronized", "This service can now be mapped to a project on the services page in the portal.");
            }
            catch (Exception ex)
            {
                Common.UI.Gui.MessageHandler.SendPopupError("Error synchronizing service", ex.Message);
            }
        }


        #endregion

        internal void UpdateAll(CancellationToken cancellationToken, IProgress<object> progress)
        {
            // Cancellation is checked before the refresh and again after the report, so a
            // cancelled run throws OperationCanceledException to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            // Set without a change notification, so bindings see it only when they next read the
            // property.
            IsServiceStateUpdating = true;
            _service.RefreshServer(progress);
            // Passes this view model to the progress sink so the caller can update its display for
            // this entry after the refresh.
            progress.Report(this);
            cancellationToken.ThrowIfCancellationRequested();
            IsServiceStateUpdating = false;
        }

        /// <summary>
        /// Re-exposes the base notification as public so code outside this class can raise it, for
        /// example after UpdateAll.
        /// </summary>
        public new void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
