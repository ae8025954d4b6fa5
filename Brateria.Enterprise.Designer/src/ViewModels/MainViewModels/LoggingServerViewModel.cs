/*
 * Shows the tail of one process service's daily log file for one server and keeps it current while
 * the list view is on. The LogFolder setter creates the month folder and works out the current
 * file path. Turning EnableLogList on starts a one-second DispatcherTimer, but only if that file
 * exists. Each tick rebuilds the path for today's date. When the file's write time has changed,
 * the tick rereads the last 60000 bytes into TextLines and raises TextLinesFilled. Turning the
 * list off, or calling UnsubscribeEvents, stops the polling.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

public class LoggingServerViewModel : ViewModelBase
{
    #region Fields

    private string _serverName;
    private string _serviceName;
    private bool _enableLogList;
    private RadObservableCollection<string> _textLines;
    private string _currentLogFileName;
    /// <summary>
    /// Starts at construction time, so the first tick reads the file unless its last write time
    /// equals this exact value.
    /// </summary>
    private DateTime _lastModified = DateTime.Now;
    private DispatcherTimer _timer;
    private string _logFolder;

    #endregion

    #region Constructors

    /// <summary>
    /// ServerName and ServiceName must be assigned before LogFolder, because the LogFolder setter
    /// reads both fields to build the path.
    /// </summary>
    public LoggingServerViewModel(string logFolder, string serverName, string serviceName)
    {
        ServerName = serverName;
        ServiceName = serviceName;
        LogFolder = logFolder;
    }

    #endregion

    #region Public properties

    public string LogFolder
    {
        get => _logFolder;
        set
        {
            _logFolder = value;
            // The folder is the log root, then the server name, then a six-digit year-and-month
            // segment, so each month gets its own subfolder.
            var folder = Path.Combine(_logFolder, _serverName, DateTime.Now.ToString("yyyyMM"));
            // Any failure to create the folder is swallowed, and the file path below is still
            // computed; EnabledLogList and EnableLogList then see that no file exists.
            try
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
            }

            // Takes only the second underscore segment: "BrateriaProcess_2" gives "2", and a name
            // without "_" gives "0".
            var postfix = _serviceName.Contains("_") ? ServiceName.Split('_')[1] : "0";
            // The file name is "svc_", the postfix, "_", the server, "_" and the eight-digit date,
            // plus ".txt". For server "S" and service "BrateriaProcess_2" that is svc_2_S_
            // followed by the date and .txt.
            _currentLogFileName = Path.Combine(folder, "svc_" + postfix + "_" + _serverName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        }
    }
    /// <summary>
    /// The timer is stopped for the duration of the work so slow reads cannot overlap. It is
    /// restarted only while EnableLogList is still true. The path is rebuilt here so a new day or
    /// month switches files, but this path does not create the new folder.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        // The timer is set to null when the list is turned off, which makes a late tick a no-op.
        if (_timer == null)
            return;
        _timer.Stop();
        try
        {
            var postfix = _serviceName.Contains("_") ? ServiceName.Split('_')[1] : "0";
            var folder = Path.Combine(_logFolder, _serverName, DateTime.Now.ToString("yyyyMM"));
            _currentLogFileName = Path.Combine(folder, "svc_" + postfix + "_" + _serverName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            if (File.Exists(_currentLogFileName))
            {
                var currentModifyDate = new FileInfo(_currentLogFileName).LastWriteTime;
                // Any difference, not only a newer time, triggers a full reread.
                if (_lastModified != currentModifyDate)
                {
                    _lastModified = currentModifyDate;
                    ReadAllLinesNonExclusive(_currentLogFileName);
                    OnPropertyChanged("TextLines");
                    OnTextLinesFilled();
                }
            }
        }
        catch (Exception ex)
        {
            // MessageHandler.SendError is the channel that OutputViewModel appends to its Output
            // text.
            MessageHandler.SendError(ex.Message);
        }

        if (EnableLogList)
            _timer.Start();
    }
    public string ServiceName
    {
        get => _serviceName;
        set
        {
            _serviceName = value;
            OnPropertyChanged("ServiceName");
        }
    }
    public string ServerName
    {
        get => _serverName;
        set
        {
            _serverName = value;
            OnPropertyChanged("ServerName");
        }
    }
    public string ServerHeader
    {
        get
        {
            // Uses the last underscore segment, and anything longer than two characters shows as
            // "[1]". For server "S", "BrateriaProcess_3" gives "S[3]" and "BrateriaProcess" gives
            // "S[1]".
            var postfix = _serviceName.Split('_').Last();
            postfix = postfix.Length > 2 ? "[1]" : $"[{postfix}]";
            return _serverName + postfix;
        }
    }
    /// <summary>
    /// The collection is created lazily on first access and reused afterwards, so the reader clears
    /// and refills the same instance.
    /// </summary>
    public RadObservableCollection<string> TextLines => _textLines ?? (_textLines = new RadObservableCollection<string>());
    /// <summary>
    /// Gives the lines as one newline-joined string for the text view; the setter discards whatever
    /// is assigned.
    /// </summary>
    public string TextLog
    {
        get => string.Join(Environment.NewLine, TextLines);
        set { }
    }
    /// <summary>
    /// The index of the last line, or -1 when there are no lines.
    /// </summary>
    public long TextLinesSelectedIndex => TextLines.Count - 1;
    public Visibility ListViewVisible => !EnableLogList ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TextViewVisible => !EnableLogList ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Turning on always raises TextLinesFilled first. The timer is created and the flag set only
    /// when the current file exists; otherwise the flag stays false, but the three change notices
    /// below still fire.
    /// </summary>
    public bool EnableLogList
    {
        get => _enableLogList;
        set
        {
            if (value)
            {
                try
                {
                    TextLinesFilled?.Invoke(null, null);
                    if (File.Exists(_currentLogFileName))
                    {
                        // The interval is 1000 milliseconds, so the file is polled once a second.
                        _timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 1000) };
                        _timer.Tick += Timer_Tick;
                        OnPropertyChanged("TextLines");
                        _enableLogList = value;
                        _timer.Start();
                    }
                }
                catch (Exception e)
                {
                    MessageHandler.SendError(string.Format(Resources.Message_LoggingNotEnabled, e.Message));
                }
            }
            else
            {
                // Turning off notifies TextLog so the text view shows the lines collected so far,
                // then detaches and drops the timer.
                _enableLogList = value;
                OnPropertyChanged("TextLog");
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Tick -= Timer_Tick;
                    _timer = null;
                }
            }
            OnPropertyChanged("EnableLogList");
            OnPropertyChanged("TextViewVisible");
            OnPropertyChanged("ListViewVisible");
        }
    }
    /// <summary>
    /// True only while the file for the path last computed exists.
    /// </summary>
    public bool EnabledLogList => File.Exists(_currentLogFileName);

    #endregion

    #region Events

    public event TextLinesFilledHandler TextLinesFilled;

    #endregion

    #region Methods

    /// <summary>
    /// FileShare.ReadWrite lets the file be opened while the service still has it open for writing.
    /// Notifications are suspended across the clear and refill, so bound views get a single update.
    /// </summary>
    public void ReadAllLinesNonExclusive(string logFilePath)
    {
        TextLines.SuspendNotifications();
        TextLines.Clear();
        using (var fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var sfr = new StreamReader(fs))
        {
            // Seeks to at most 60000 bytes before the end, or to the start of a smaller file. The
            // first line read can therefore be the tail of a longer line.
            sfr.BaseStream.Seek(sfr.BaseStream.Length - Math.Min(sfr.BaseStream.Length, 60000L), SeekOrigin.Begin);
            long per = 0;
            long lastPer = 0;
            while (sfr.ReadLine() is { } line)
            {
                TextLines.Add(line);
                // The percentage still unread is written to the console. The reader buffers ahead,
                // so Position can jump; for example, with Length 60000 and Position 30000 it
                // prints 50.
                per = 100 - sfr.BaseStream.Position * 100 / sfr.BaseStream.Length;
                if (lastPer != per)
                {
                    lastPer = per;
                    Console.Write("{0} ", per);
                }
            }
            TextLines.ResumeNotifications();
            OnPropertyChanged("TextLines");
        }
    }
    /// <summary>
    /// Passes null for both the sender and the arguments.
    /// </summary>
    protected internal void OnTextLinesFilled()
    {
        TextLinesFilled?.Invoke(null, null);
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Removes every handler from TextLinesFilled and stops the timer. The timer field and its Tick
    /// handler stay in place; only setting EnableLogList to false clears them.
    /// </summary>
    internal void UnsubscribeEvents()
    {
        if (TextLinesFilled != null)
            foreach (var del in TextLinesFilled.GetInvocationList())
                TextLinesFilled -= (TextLinesFilledHandler)del;

        try
        {
            _timer?.Stop();
        }
        catch (Exception)
        {
        }
    }

    #endregion
}
