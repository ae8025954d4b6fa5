/*
 * Keeps the monitor log state for one application on one server: the lines collected so far and
 * the path of the log file they belong to. Setting LogFolder builds a folder for each month under
 * the app and server names, tries to create it, and fixes a file name for each day. TextLog joins
 * the collected lines for display in HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brateria.Enterprise.Portal.Data.Monitor.MainViewModels
{
    public class MonitorLogViewModel
    {
        private string _currentLogFileName;
        private string _logFolder;
        private List<string> _textLines;

        /// <summary>
        /// AppName and ServerName must be set before LogFolder, because the LogFolder setter reads
        /// both to build the path.
        /// </summary>
        public MonitorLogViewModel(string logFolder, string appName, string serverName)
        {
            ServerName = serverName;
            AppName = appName;
            LogFolder = logFolder;
        }

        public string LogFolder
        {
            get => _logFolder;
            set
            {
                _logFolder = value;
                // Gives one folder per application, server and month, e.g.
                // logFolder\App\Server\202401.
                var FullMonitorFolder = Path.Combine(_logFolder, AppName, ServerName, DateTime.Now.ToString("yyyyMM"));
                // A failure to create the folder is swallowed, so the view model is still built
                // and the file name is still set.
                try
                {
                    if (!Directory.Exists(FullMonitorFolder)) Directory.CreateDirectory(FullMonitorFolder);
                }
                catch (Exception)
                {
                }

                // The date in the file name is taken when LogFolder is set, not when lines are
                // written.
                _currentLogFileName = Path.Combine(FullMonitorFolder, AppName + "_" + ServerName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            }
        }

        public string ServerName { get; set; }

        public string AppName { get; set; }

        public DateTime LastRequest { get; set; }

        public List<string> TextLines
        {
            get
            {
                // Created on first access, so TextLines never returns null.
                if (_textLines == null) _textLines = new List<string>();
                return _textLines;
            }
        }

        public string TextLog
        {
            get
            {
                try
                {
                    // Lines are joined with "<br />" for HTML display. If joining throws, null is
                    // returned instead.
                    if (TextLines != null) return string.Join("<br />", _textLines);
                }
                catch (Exception)
                {
                }

                return null;
            }
        }
    }
}
