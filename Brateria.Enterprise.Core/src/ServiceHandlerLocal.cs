/*
 * Wraps one service on the local machine: the constructor looks the service up once through
 * ServiceController, and the status, logon and start-mode properties read that controller or the
 * service's registry key. RefreshServer refreshes the cached controller status, RefreshEventLogs
 * fills EventLogInfos from the local Application log, and the start, stop and credential methods
 * act on the same service. When no installed service has the name, the controller stays null and
 * the members that need it report "Not Installed", "N/A", "Unknown" or Ignored, or skip their
 * action.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Brateria.Enterprise.Core
{
    [SupportedOSPlatform("windows")]
    public class ServiceHandlerLocal : IServiceHandler
    {
        private readonly ServiceController _sc;
        private readonly string _serverName;
        private readonly string _serviceName;

        public ServiceHandlerLocal(string serverName, string serviceName)
        {
            _serverName = serverName;
            _serviceName = serviceName;

            var services = ServiceController.GetServices();

            // Names are compared with case-sensitive ordinal Equals, so "myservice" does not find
            // "MyService". The server name is stored, but only the local machine's services are
            // listed.
            _sc = services.FirstOrDefault(s => s.ServiceName.Equals(serviceName));
        }


        public void RefreshServer(IProgress<object> progress)
        {
            // The progress reporter is not used; Refresh only re-reads the status the controller
            // caches.
            _sc?.Refresh();
        }

        public void RefreshEventLogs()
        {
            var eventLog = new EventLog { Log = "Application" };
            var src = "";

            if (string.IsNullOrEmpty(ServiceNames))
            {
                // The semicolons make the filter below match whole names: ServiceNames "SvcA;SvcB"
                // becomes ";SvcA;SvcB;", which contains ";SvcB;" but not ";Svc;".
                src = ";" + _serviceName + ";";
            }
            else
            {
                src = ";" + ServiceNames + ";";
            }

            var fromDate = DateTime.Now.AddDays(-30);
            // Scans every entry of the local Application log and keeps those at most 30 days old
            // whose source is in the list. The result is stored newest first and replaces the
            // previous list.
            EventLogInfos = eventLog.Entries.Cast<EventLogEntry>().Where(e => { return src.Contains(";" + e.Source + ";") && (e.TimeGenerated >= fromDate); }).OrderByDescending(e => e.TimeGenerated).Select(e => new EventLogInfo { Date = e.TimeGenerated, Message = e.Message, Type = e.EntryType.ToString(), Source = e.Source }).ToList();

        }

        public bool IsServiceConnected => _sc != null;

        public string ServerStateString => "Connected";

        public string ServiceStateString => _sc == null ? "Not Installed" : _sc.Status.ToString();

        [SupportedOSPlatform("windows")]
        public bool IsServiceRunning => _sc != null && (_sc.Status.ToString() == "Running" && true);

        [SupportedOSPlatform("windows")]
        public bool IsServiceStopped
        {
            get
            {
                if (_sc != null)
                {
                    _sc.Refresh();
                    return _sc.Status.ToString() == "Stopped" && true;
                }
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        public string ServiceLogonName
        {
            get
            {
                if (_sc == null) return "N/A";

                var rk = Registry.LocalMachine;
                // ObjectName under the service's registry key holds its logon account; a missing
                // key or a non-string value gives "N/A".
                using var subKey = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _sc.ServiceName);

                if (subKey != null)
                {
                    return subKey.GetValue("ObjectName") is string result ? result : "N/A";
                }

                return "N/A";

            }
        }

        public string ServiceName => _serviceName;

        public string ServiceNames { get; set; }


        [SupportedOSPlatform("windows")]
        public string StartMode
        {
            get
            {
                if (_sc == null) return "Not installed";

                var rk = Registry.LocalMachine;
                using var subKey = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + _sc.ServiceName);
                int startmode;
                if (subKey != null)
                {
                    // Start is a DWORD, which GetValue returns as int; any other type gives
                    // "Unknown".
                    var startmodeRaw = subKey.GetValue("Start");
                    if (startmodeRaw is int)
                    {
                        startmode = (int)startmodeRaw;
                    }
                    else
                    {
                        return "Unknown";
                    }
                }
                else
                {
                    return "Unknown";
                }
                // Maps the standard start values, so for example 2 gives "Automatic", 4 gives
                // "Disabled" and 7 gives "Unknown".
                switch (startmode)
                {
                    case 0: return "Boot";
                    case 1: return "System";
                    case 2: return "Automatic";
                    case 3: return "Manual";
                    case 4: return "Disabled";
                    default: return "Unknown";
                }

            }
        }

        public List<EventLogInfo> EventLogInfos { get; set; }

        [SupportedOSPlatform("windows")]
        public ServiceErrorCodes StartService()
        {
            // Start and Stop send the request without waiting for the new state. Success is
            // returned whenever no exception escapes, even when there is no controller.
            _sc?.Start();
            return ServiceErrorCodes.Success;
        }

        [SupportedOSPlatform("windows")]
        public ServiceErrorCodes StopService()
        {
            _sc?.Stop();
            return ServiceErrorCodes.Success;
        }

        [SupportedOSPlatform("windows")]
        public ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string serviceName, bool bAuto)
        {
            // Credentials change only on an installed service that is stopped right now; Refresh
            // makes the state check current.
            if (_sc == null) return ServiceErrorCodes.Ignored;

            _sc.Refresh();
            object ret = null;
            var state = _sc.Status.ToString();
            if (state != "Stopped")
            {
                return ServiceErrorCodes.Ignored;
            }
            // Automatic mode switches only services now running as LocalSystem. Any other account
            // leaves ret null, so Ignored is returned.
            if (bAuto)
            {
                // Without a scope the searcher queries WMI on the local machine, and it uses the
                // serviceName argument, not this handler's name.
                var query = new System.Management.WqlObjectQuery("SELECT * FROM Win32_Service " +
                                                                  " WHERE Name=\"" + EscapeWql(serviceName) + "\"");


                var searcher = new System.Management.ManagementObjectSearcher(query);


                // Win32_Service.Change takes eleven positional arguments and null leaves a setting
                // unchanged, so only the start mode (fifth), the account (seventh) and the
                // password (eighth) are altered.
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    if (string.Equals(queryObj.GetPropertyValue("StartName")?.ToString(), "localsystem", StringComparison.OrdinalIgnoreCase))
                    {
                        // Get the parameters for the Change method.
                        ret = queryObj.InvokeMethod(
                                      "Change",
                                      new object[] {
                                                            null, null, null, null,
                                                            startMode,//starmode
                                                            null, userName,//user
                                                            passWord,//password
                                                            null, null, null});

                    }
                }
            }
            else
            {
                var query = new System.Management.WqlObjectQuery("SELECT * FROM Win32_Service " +
                                                                 " WHERE Name=\"" + EscapeWql(serviceName) + "\"");


                var searcher = new System.Management.ManagementObjectSearcher(query);


                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    // An empty user name or "localhost", in any letter case, resets the service to
                    // LocalSystem with an empty password.
                    if (string.IsNullOrEmpty(userName) || userName.ToLower().Equals("localhost"))
                    {
                        // Get the parameters for the Change method.
                        ret = queryObj.InvokeMethod(
                                      "Change",
                                      new object[] {
                                                            null, null, null, null,
                                                            startMode,//starmode
                                                            null, "LocalSystem",//user
                                                            "",//password
                                                            null, null, null});
                    }
                    else
                    {
                        // Get the parameters for the Change method.
                        ret = queryObj.InvokeMethod(
                                      "Change",
                                      new object[] {
                                                            null, null, null, null,
                                                            startMode,//starmode
                                                            null, userName,//user
                                                            passWord,//password
                                                            null, null, null});
                    }

                }
            }
            // With several matches ret holds the last result; the uint that Change returns is cast
            // directly to ServiceErrorCodes.
            if (ret == null) return ServiceErrorCodes.Ignored;
            return (ServiceErrorCodes)((uint)ret);
        }

        /// <summary>
        /// Backslashes are escaped first so the ones added for quotes are not doubled again: a"b
        /// becomes a\"b, and null stays null.
        /// </summary>
        private static string EscapeWql(string value) => value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");

    }
}
