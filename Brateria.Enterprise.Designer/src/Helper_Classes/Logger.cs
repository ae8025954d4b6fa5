/*
 * Appends timestamped lines, each with the calling thread's id, to a log file. The constructor
 * registers LogToFile as MessageHandler.SendError, so errors sent through that handler are written
 * here. A per-instance lock serializes writes, and the file is opened and closed for each message.
 */
using System;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class Logger
    {
        public Logger(string logFile)
        {
            MessageHandler.SendError = LogToFile;
            _logFile = logFile;
        }

        public void LogToFile(string msg)
        {
            lock (_thisLock)
            {
                var sw = File.AppendText(_logFile);
                try
                {
                    sw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " - Thread " + Thread.CurrentThread.ManagedThreadId + " : " + msg);
                }
                finally
                {
                    sw.Close();
                }
            }
        }

        private void LogMessage(string msg)
        {
            LogToFile(msg);
        }

        private readonly string _logFile;
        private readonly object _thisLock = new object();
    }
}
