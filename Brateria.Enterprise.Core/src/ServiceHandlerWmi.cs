/*
 * Monitors and controls a service on a named machine through WMI. RefreshServer connects a
 * ManagementScope to that machine's root\cimv2 namespace when needed, caches the service's
 * Win32_Service object and reloads event entries. It reports itself to the progress sink before
 * connecting and again when it finishes or fails. The state properties then read the cached object
 * without querying again. StartService, StopService and ChangeServiceCredentials query the service
 * again and invoke Win32_Service methods; StartService and StopService return Ignored until
 * RefreshServer has created the scope.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Brateria.Enterprise.Core
{
    [SupportedOSPlatform("windows")]
    public class ServiceHandlerWmi : IServiceHandler
    {
        /// <summary>
        /// Set by RefreshServer from the last matching Win32_Service object. It stays null until a
        /// refresh finds the service, and a later refresh that finds none keeps the old object.
        /// </summary>
        private ManagementObject _mo;
        private ManagementScope _scope;
        private readonly string _serverName;
        private readonly string _serviceName;
        /// <summary>
        /// Text exposed by ServerStateString; null before the first refresh.
        /// </summary>
        private string _serverStateString;
        /// <summary>
        /// Re-entry guard: a RefreshServer call made while one is running returns at once without
        /// reporting progress.
        /// </summary>
        private bool _isRefreshing;

        public ServiceHandlerWmi(string serverName, string serviceName)
        {
            _serverName = serverName;
            _serviceName = serviceName;
        }

        public string ServiceNames { get; set; }

        public void RefreshServer(IProgress<object> progress)
        {
            if (_isRefreshing) return;
            _isRefreshing = true;

            var connectoptions = new ConnectionOptions();
            try
            {
                // The scope is reused while it is still connected, so only the first call, or one
                // after the connection is lost, runs Connect.
                if (_scope == null || !_scope.IsConnected)
                {
                    _serverStateString = "Connecting...";
                    // Reporting before Connect lets the caller show "Connecting..." while the
                    // connect blocks.
                    progress.Report(this);

                    _scope = new ManagementScope(@"\\" + _serverName + @"\root\cimv2", connectoptions);
                    _scope.Connect();
                }

                var query = "select * from Win32_Service where Name = '" + EscapeWql(_serviceName) + "'";
                var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query));
                var retObjectCollection = searcher.Get();

                // Keeps the last object returned; service names are unique on a machine, so at
                // most one is expected.
                foreach (ManagementObject service in retObjectCollection)
                {
                    _mo = service;
                }
                _serverStateString = "Connected";

                // The local machine's log is read directly through EventLog, and any other server
                // goes through Win32_NTLogEvent. The comparison is case-sensitive, so a name that
                // differs only in case takes the WMI path.
                if (_serverName.Equals(Environment.MachineName))
                {
                    RefreshEventLogs();
                }
                else
                {
                    // The ref arguments are overwritten with the event query, its searcher and its
                    // results.
                    GetEventLogsWmi(ref query, ref searcher, ref retObjectCollection);
                }


                progress.Report(this);
            }
            catch (Exception ex)
            {
                // Any failure ends here and replaces the state text, including one while reading
                // events after the service was found; _mo is not cleared.
                _serverStateString = "Unable to connect (" + ex.Message + ")";
                progress.Report(this);
            }
            // Cleared after both paths so the next refresh can run.
            _isRefreshing = false;
        }

        private void GetEventLogsWmi(ref string query, ref ManagementObjectSearcher searcher, ref ManagementObjectCollection retObjectCollection)
        {
            // Remote reads cover only the last day and only events whose source equals this
            // handler's service name, unlike the 30-day ServiceNames filter of RefreshEventLogs.
            // The cutoff is converted to the DMTF form that WMI compares.
            query = $@"select TimeGenerated, Type, Message from Win32_NTLogEvent where LogFile = '{"Application"}' AND SourceName = '{EscapeWql(_serviceName)}' AND TimeGenerated > '{ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1))}'";
            searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query));
            retObjectCollection = searcher.Get();

            // A new list replaces the old one. Entries keep WMI's order, and Source is not set.
            EventLogInfos = new List<EventLogInfo>();
            foreach (ManagementObject eventLog in retObjectCollection)
            {

                EventLogInfos.Add(new EventLogInfo()
                {
                    Date = ManagementDateTimeConverter.ToDateTime(eventLog.GetPropertyValue("TimeGenerated").ToString()),
                    Message = eventLog.GetPropertyValue("Message").ToString(),
                    Type = eventLog.GetPropertyValue("Type").ToString()
                });


                // Writes each event's MOF text to the console.
                Console.WriteLine(eventLog.GetText(TextFormat.Mof));
            }
        }

        public void RefreshEventLogs()
        {
            var eventLog = new EventLog { Log = "Application" };
            var src = "";

            if (string.IsNullOrEmpty(ServiceNames))
            {
                src = ";" + _serviceName + ";";
            }
            else
            {
                // ServiceNames "SvcA;SvcB" becomes ";SvcA;SvcB;", so an entry matches only when
                // its whole source name is one of the listed names.
                src = ";" + ServiceNames + ";";
            }

            var fromDate = DateTime.Now.AddDays(-30);
            Console.WriteLine("Before geteventlogs: " + DateTime.Now);
            // Scans the entire local Application log and keeps entries from the last 30 days,
            // newest first. The console lines before and after it record how long this takes.
            EventLogInfos = eventLog.Entries.Cast<EventLogEntry>().Where(e => { return src.Contains(";" + e.Source + ";") && (e.TimeGenerated >= fromDate); }).OrderByDescending(e => e.TimeGenerated).Select(e => new EventLogInfo {Date = e.TimeGenerated, Message = e.Message, Type = e.EntryType.ToString(),Source = e.Source}).ToList();
            Console.WriteLine("After geteventlogs: " + DateTime.Now);
        }

        public bool IsServiceConnected => _mo != null;

        public string ServerStateString => _serverStateString;

        public string ServiceStateString
        {
            get
            {
                if (_mo == null) return "Not Installed";
                // State is the text cached at the last refresh, such as "Running" or "Stopped"; it
                // is not queried again here.
                return _mo.GetPropertyValue("State").ToString();
            }
        }

        /// <summary>
        /// Equals compares the boxed property with the string, so this is true only for the exact
        /// text "Running" cached at the last refresh.
        /// </summary>
        public bool IsServiceRunning => _mo != null && _mo.GetPropertyValue("State").Equals("Running");

        public bool IsServiceStopped => _mo != null && _mo.GetPropertyValue("State").Equals("Stopped");

        public string ServiceLogonName
        {
            get
            {
                if (_mo == null) return "N/A";
                return _mo.GetPropertyValue("StartName").ToString();
            }
        }

        /// <summary>
        /// Returns the name read from WMI, "N/A" before a service has been found, or the exception
        /// message if the property cannot be read.
        /// </summary>
        public string ServiceName
        {
            get
            {
                if (_mo == null) return "N/A";
                try
                {
                    return _mo.GetPropertyValue("Name").ToString();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        public string StartMode
        {
            get
            {
                if (_mo == null) return "N/A";
                try
                {
                    return _mo.GetPropertyValue("StartMode").ToString();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }
        public List<EventLogInfo> EventLogInfos { get; set; }


        public ServiceErrorCodes StartService()
        {
            // The query runs through the scope, and the name comes from the cached object via
            // ServiceName.
            if (_scope != null && !string.IsNullOrWhiteSpace(ServiceName))
            {
                var query = new System.Management.WqlObjectQuery($"SELECT * FROM Win32_Service " +
                                                                 $" WHERE Name=\"{EscapeWql(ServiceName)}\"");

                var searcher = new System.Management.ManagementObjectSearcher(_scope, query);

                foreach (System.Management.ManagementObject mo in searcher.Get())
                {
                    // Only the first match is used: its uint result is cast to ServiceErrorCodes.
                    // With no match, Ignored is returned.
                    var ret = mo.InvokeMethod("StartService", Array.Empty<object>());
                    return (ServiceErrorCodes)(uint)ret;
                }
            }
            return ServiceErrorCodes.Ignored;
        }

        public ServiceErrorCodes StopService()
        {
            if (_scope != null && !string.IsNullOrWhiteSpace(ServiceName))
            {
                var query = new System.Management.WqlObjectQuery("SELECT * FROM Win32_Service " +
                                                                 $" WHERE Name=\"{EscapeWql(ServiceName)}\"");

                var searcher = new System.Management.ManagementObjectSearcher(_scope, query);

                foreach (System.Management.ManagementObject mo in searcher.Get())
                {
                    // Same pattern as StartService, invoking StopService on the first match.
                    var ret = mo.InvokeMethod("StopService", Array.Empty<object>());
                    return (ServiceErrorCodes)(uint)ret;
                }
            }
            return ServiceErrorCodes.Ignored;
        }

        public ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string serviceName, bool bAuto)
        {
            // The stopped-state check goes through ServiceController on _serverName, independently
            // of the WMI scope; any other state returns Ignored.
            var handler = new ServiceController { ServiceName = serviceName, MachineName = _serverName };
            object ret = null;
            var state = handler.Status.ToString();
            if (state != "Stopped")
            {
                return ServiceErrorCodes.Ignored;
            }

            // Automatic mode changes only services now logged on as LocalSystem; otherwise ret
            // stays null and Ignored is returned.
            if (bAuto)
            {
                var query = new System.Management.WqlObjectQuery("SELECT * FROM Win32_Service " +
                                                                 " WHERE Name=\"" + EscapeWql(serviceName) + "\"");


                var searcher = new System.Management.ManagementObjectSearcher(_scope, query);


                // Change's eleven positional arguments leave a setting unchanged where null, so
                // only the start mode, the account and the password are set.
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj.GetPropertyValue("StartName").ToString().ToLower().Equals("localsystem"))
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
            else if (_scope != null)
            {
                // This means that the connection was successfull, so
                // we want to modify it.
                var query = new System.Management.WqlObjectQuery("SELECT * FROM Win32_Service " +
                                                                 " WHERE Name=\"" + EscapeWql(serviceName) + "\"");


                // This branch runs only when RefreshServer has created a scope; without one the
                // method returns Ignored.
                var searcher = new System.Management.ManagementObjectSearcher(_scope, query);


                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    // An empty user name or "localhost", in any case, resets the service to
                    // LocalSystem with an empty password; any other name gets the given password.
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
            if (ret == null) return ServiceErrorCodes.Ignored;
            // The uint that Change returns is cast directly to ServiceErrorCodes; with several
            // matches it is the last one's.
            return (ServiceErrorCodes) ((uint)ret);
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the added backslashes are not doubled: a'b
        /// becomes a\'b.
        /// </summary>
        private static string EscapeWql(string value) => value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");


    }
}
