/*
 * Provides view models for browsing per-server application log files and a tracer that extracts,
 * and can scrub, the log lines written for one process ID. LoggingViewModel rebuilds one
 * LoggingServerViewModel per stored server name on every read of LoggingServers. Each of those
 * points at that server's log file for the current day under folder\app\server\month.
 * LoggingServerViewModel reads the tail of a log into TextLines without blocking writers.
 * LogTracer turns LogTraceFile entries into file paths, collects lines tagged with a PID, and
 * rewrites matching files in place with [*]-delimited segments removed.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Portal.Data.Monitor;

/// <summary>
/// Represents the config / log server model
/// </summary>
public class LoggingServerViewModel : BaseViewModel
{
    private string _serverName;
    private readonly string _appName;
    private bool _enableLogList;
    /// <summary>
    /// Full path of today's log file for this app and server; it is set by the LogFolder setter and
    /// checked by EnabledLogList.
    /// </summary>
    private string _currentLogFileName;
    private string _logFolder;
    private List<string> _textLines;
    public event TextLinesFilledHandler TextLinesFilled;

    public LoggingServerViewModel(string logFolder, string appName, string serverName)
    {
        // ServerName and the app name are assigned before LogFolder because the LogFolder setter
        // builds its paths from both.
        ServerName = serverName;
        _appName = appName;
        LogFolder = logFolder;
    }

    public string LogFolder
    {
        get { return _logFolder; }
        set
        {
            _logFolder = value;
            // Example: folder L, app CEFileImport and server S give L\CEFileImport\S\yyyyMM for
            // the month current when the setter runs.
            var logPath = Path.Combine(_logFolder, _appName, _serverName, DateTime.Now.ToString("yyyyMM"));
            // Any exception from the existence check or the creation is caught, so the setter
            // still goes on to set the file name.
            try
            {
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
            }
            catch (Exception ex)
            {
            }

            // The name repeats app and server and adds the day, e.g. CEFileImport_S_yyyyMMdd.txt;
            // it is computed once here and does not change afterwards.
            _currentLogFileName = Path.Combine(logPath, _appName + "_" + _serverName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        }
    }

    public string ServerName
    {
        get
        {
            return _serverName;
        }
        set
        {
            _serverName = value;
        }
    }

    /// <summary>
    /// Created on first access, so callers always get a list rather than null.
    /// </summary>
    public List<string> TextLines
    {
        get
        {
            if (_textLines == null)
            {
                _textLines = new List<string>();
            }

            return _textLines;
        }
    }

    public string TextLog
    {
        get
        {
            // Joins the buffered lines into one string on every read; the setter discards any
            // assigned value.
            var result = String.Join(Environment.NewLine, TextLines); ;

            return result;
        }
        set
        {
        }
    }

    public long TextLinesSelectedIndex
    {
        // Index of the last buffered line, or -1 when TextLines is empty.
        get { return TextLines.Count - 1; }
    }

    public bool EnableLogList
    {
        get { return _enableLogList; }
        set
        {
            // Only false is stored; assigning true leaves the field unchanged. LoggingViewModel
            // uses this to clear the flag before it discards an item.
            if (!value)
            {
                _enableLogList = value;
            }
        }
    }

    public bool EnabledLogList
    {
        get
        {
            // True only when the file named in the LogFolder setter exists.
            return File.Exists(_currentLogFileName);
        }
    }

    /// <summary>
    /// Replaces TextLines with the tail of the given file; FileShare.ReadWrite lets the read
    /// proceed while another process keeps the log open for writing. TextLinesFilled is not raised
    /// here.
    /// </summary>
    public void ReadAllLinesNonExclusive(string logFilePath)
    {
        TextLines.Clear();
        using (var stream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            using (var sr = new StreamReader(stream))
            {
                // Seek to the end minus 60KB (or the beginning if the file is smaller)
                sr.BaseStream.Seek(sr.BaseStream.Length - Math.Min(sr.BaseStream.Length, 60000), SeekOrigin.Begin);

                long percent = 0;
                long percentFlag = 0;
                String line;
                // Because the seek lands on a byte offset, the first line read may begin partway
                // through a line.
                while ((line = sr.ReadLine()) != null)
                {
                    TextLines.Add(line);
                    // Remaining share of the file as a percentage: with length 200000 and position
                    // 150000 this is 100 - 75 = 25. Position follows the reader's buffer, so it
                    // moves in buffer-sized steps rather than per line.
                    percent = 100 - ((sr.BaseStream.Position * 100) / sr.BaseStream.Length);
                    // Only changes in the percentage are written to the console, so each value
                    // appears once.
                    if (percentFlag != percent)
                    {
                        percentFlag = percent;
                        Console.Write("{0} ", percent);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raises TextLinesFilled with a null sender and null arguments; the null check skips the call
    /// when nobody is subscribed.
    /// </summary>
    protected internal void OnTextLinesFilled()
    {
        if (TextLinesFilled != null)
            TextLinesFilled(null, null);
    }

    internal void UnsubscribeEvents()
    {
        if (TextLinesFilled != null)
        {
            // GetInvocationList returns a snapshot, so removing handlers inside the loop does not
            // disturb the iteration, and the event ends up null.
            foreach (TextLinesFilledHandler handler in TextLinesFilled.GetInvocationList())
                TextLinesFilled -= handler;
        }
    }
}

/// <summary>
/// Represents the config / log view model
/// </summary>
public class LoggingViewModel : BaseViewModel
{
    private List<LoggingServerViewModel> _loggingServers;
    
    public LoggingViewModel(CoreSettings settings)
    {
        this.Settings = settings;
        this.SelectedService = Applications.FileImport;
    }

    public CoreSettings Settings { get; set; }

    public List<LoggingServerViewModel> LoggingServers
    {
        // Every read rebuilds the list: previous items have their flag cleared and handlers
        // detached, then one item is made per stored server name with the app name "CE" plus the
        // selected service. The same list instance is reused, so a list obtained from an earlier
        // read changes too.
        get
        {
            if (_loggingServers == null)
            {
                _loggingServers = new List<LoggingServerViewModel>();
            }

            foreach (var l in _loggingServers)
            {
                l.EnableLogList = false;
                l.UnsubscribeEvents();
            }

            _loggingServers.Clear();

            foreach (var s in LicenseSettings.StoredServerList)
            {
                _loggingServers.Add(new LoggingServerViewModel(this.Settings.LoggingSettings.LogFolder, "CE" + SelectedService.ToString(), s));
            }
            return _loggingServers;
        }
        set
        {
            // A list set here is still cleared and refilled by the next read of the getter.
            _loggingServers = value;
        }
    }

    public int SelectedServerIndex { get; set; }

    public IEnumerable<KeyValuePair<string, string>> ServicesList
    {
        get
        {
            return EnumHelper.GetAllValuesAndDescriptions<Applications>();
        }
    }

    private Applications _selectedService;
    public Applications SelectedService
    {
        get
        {
            return _selectedService;
        }
        set
        {
            _selectedService = value;
            // Changing the service resets the server selection to the first entry.
            SelectedServerIndex = 0;
        }
    }
}

internal class LogTracer
{
    internal LogTracer(string logFolder) 
    {
        LogFolder = logFolder;
    }

    internal string LogFolder { get; set; }

    /// <summary>
    /// Each path is LogFolder\Host\first six characters of Date\service_host_date.txt, with the
    /// service lowercased and "service_" turned into "Svc_", e.g. "Service_Import" becomes
    /// "Svc_import". Missing files and files without matches add nothing; the rest are appended in
    /// order.
    /// </summary>
    internal string Trace(List<LogTraceFile> logFiles, int processId, bool isFilter)
    {
        if (string.IsNullOrWhiteSpace(LogFolder) || !Directory.Exists(LogFolder))
        {
            return "";
        }
        StringBuilder result = new StringBuilder();
        foreach (var i in logFiles)
        {
            var reader = ReadAllLinesNonExclusive(Path.Combine(LogFolder, i.Host, i.Date.Substring(0, 6),
                            string.Format("{0}_{1}_{2}.txt", i.Service.ToLower().Replace("service_", "Svc_"), i.Host, i.Date)), processId, isFilter);
            if (!string.IsNullOrEmpty(reader))
            {
                result.AppendLine(reader);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// For each matching log file, finds the block of lines for processId and strips [*]-delimited
    /// text from those lines, writing the file back in place.
    /// </summary>
    internal void TraceAndClearSensitive(string serverName, string serviceName, DateTime processDate, int processId)
    {
        if (string.IsNullOrWhiteSpace(LogFolder) || !Directory.Exists(LogFolder))
        {
            return;
        }

        string path = Path.Combine(LogFolder, serviceName);
        string filter = "*";

        path = Path.Combine(path, serverName);
        // For dates past the year threshold the search narrows to the month folder and files
        // ending in that day; otherwise every file under the server folder and its subfolders is
        // scanned.
        if (processDate.Year > 2014)
        {
            path = Path.Combine(path, processDate.ToString("yyyyMM"));
            filter = "*" + processDate.ToString("yyyyMMdd") + ".txt";
        }

        if (!Directory.Exists(path))
        {
            return;
        }

        var files = Directory.GetFiles(path, filter, SearchOption.AllDirectories);
        foreach (var file in files)
        {
            // A .lck file sits beside the log while it is rewritten and is deleted afterwards; an
            // existing one is reused and still deleted.
            if (!File.Exists(file + ".lck"))
            {
                using (File.Create(file + ".lck"))
                {
                }
            }

            var fileContents = Brateria.Enterprise.Common.IO.EncodingTextFileHelper.ReadAllLines(file);
            var startIdx = -1;
            var endIdx = -1;

            // startIdx ends on the first line tagged with the PID and endIdx on the last; with one
            // match both equal it, with none both stay -1.
            for (int i = 0; i < fileContents.Length; i++)
            {
                if (fileContents[i].Contains("[PID=" + processId.ToString() + "]"))
                {
                    if (startIdx == -1)
                    {
                        startIdx = i;
                    }
                    else
                    {
                        endIdx = i;
                    }
                }
            }

            if (endIdx == -1)
            {
                endIdx = startIdx;
            }

            // Walks back from the first match, moving startIdx to each earlier line until one
            // holds a PID tag or a status phrase; that stop line stays outside the range.
            for (int i = startIdx - 1; i >= 0; i--)
            {
                startIdx = i + 1;
                if (fileContents[i].Contains("[PID=") || fileContents[i].Contains("already being processed") || fileContents[i].Contains("Checking first") || fileContents[i].Contains("count:"))
                {
                    break;
                }
            }

            // With no match, Math.Max turns startIdx -1 into 0 but endIdx is -1, so no line is
            // touched and the file is written back unchanged.
            for (int i = Math.Max(startIdx, 0); i <= endIdx; i++)
            {
                // Removes the first [*]...[*] pair per line, markers included: "a[*]secret[*]b"
                // has markers at 1 and 10, so Remove(1, 12) leaves "ab". Without a closing marker,
                // everything from the first marker on is cut.
                var firstIdx = fileContents[i].IndexOf("[*]");
                if (firstIdx > -1)
                {
                    var secondIdx = fileContents[i].IndexOf("[*]", firstIdx + 2);
                    if (secondIdx > -1)
                    {
                        fileContents[i] = fileContents[i].Remove(firstIdx, (secondIdx - firstIdx) + 3);
                    }
                    else
                    {
                        fileContents[i] = fileContents[i].Substring(0, firstIdx);
                    }
                }
            }

            Brateria.Enterprise.Common.IO.EncodingTextFileHelper.WriteAllLines(file, fileContents);
            File.Delete(file + ".lck");
        }
    }

    internal class LogTraceFile
    {
        internal string Date { get; set; }
        internal string Host { get; set; }
        internal string Service { get; set; }
    }

    /// <summary>
    /// Returns null when the file is missing and an empty string when no line carries the PID tag;
    /// each returned line is prefixed with logType and a tab.
    /// </summary>
    private string ReadAllLinesNonExclusive(string logFilePath, int processId, bool isFilter)
    {
        string[] logItems = logFilePath.Split('_');
        // The whole path is split on '_': with more than three pieces the result is the third,
        // "_", then the second. Example: ...\Svc_import_H1_D.txt gives "H1_import"; underscores in
        // folder names shift the pieces.
        string logType = logItems.Length > 3 ? logFilePath.Split('_')[2] + "_" + logItems[1] : logItems[1];
        List<string> lineExcludingFilter = new List<string> { "[pid=", "already being processed", "checking first", "count:", "parsing", "corrupted", "cancellation requested" };

        StringBuilder result = new StringBuilder();

        if (!File.Exists(logFilePath))
        {
            return null;
        }

        var lines = Brateria.Enterprise.Common.IO.EncodingTextFileHelper.ReadAllLines(logFilePath);

        // Without filtering, whole blocks around the PID are returned unchanged; with filtering,
        // only the tagged lines themselves, each passed through FilterLine.
        if (!isFilter)
        {
            var fromLineIdx = -1;
            var toLineIdx = -1;
            var lineCountFrom = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("[PID=" + processId.ToString() + "]"))
                {
                    // A block goes on while tagged lines recur; 13 untagged lines in a row after a
                    // match end the scan, and the block runs from the first to the last tagged
                    // line.
                    lineCountFrom = 0;
                    if (fromLineIdx == -1)
                    {
                        fromLineIdx = i;
                    }
                    else
                    {
                        toLineIdx = i;
                    }
                }
                else
                {
                    if (fromLineIdx > -1)
                    {
                        lineCountFrom++;
                        if (lineCountFrom == 13)
                        {
                            break;
                        }
                    }
                }
            }

            if (toLineIdx == -1)
            {
                toLineIdx = fromLineIdx;
            }
            
            if (fromLineIdx > -1)
            {
                // Only the first block is widened backwards, to just after the previous line
                // holding a lineExcludingFilter marker; later blocks start at their first tagged
                // line.
                for (int i = fromLineIdx - 1; i >= 0; i--)
                {
                    fromLineIdx = i + 1;
                    if (lineExcludingFilter.Any(p => lines[i].ToLower().Contains(p)))
                    {
                        break;
                    }
                }

                for (int i = fromLineIdx; i <= toLineIdx; i++)
                {
                    result.AppendLine(logType + "\t" + FilterLine(lines[i], isFilter));
                }
            }

            // Each pass resumes after lastLineIdx, which advances once per scanned line; the loop
            // ends at the last line, or at once when the first pass found nothing.
            var lastLineIdx = toLineIdx;
            while (lastLineIdx != -1 && lastLineIdx < lines.Length - 1)
            {
                fromLineIdx = -1;
                toLineIdx = -1;
                lineCountFrom = 0;
                for (int i = lastLineIdx + 1; i < lines.Length; i++)
                {
                    lastLineIdx++;
                    if (lines[i].Contains("[PID=" + processId.ToString() + "]"))
                    {
                        lineCountFrom = 0;
                        if (fromLineIdx == -1)
                        {
                            fromLineIdx = i;
                        }
                        else
                        {
                            toLineIdx = i;
                        }
                    }
                    else
                    {
                        if (fromLineIdx > -1)
                        {
                            lineCountFrom++;
                            if (lineCountFrom == 13)
                            {
                                break;
                            }
                        }
                    }
                }

                if (toLineIdx == -1)
                {
                    toLineIdx = fromLineIdx;
                }

                if (fromLineIdx > -1)
                {
                    for (int i = fromLineIdx; i <= toLineIdx; i++)
                    {
                        result.AppendLine(logType + "\t" + FilterLine(lines[i], isFilter));
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("[PID=" + processId.ToString() + "]"))
                {
                    result.AppendLine(logType + "\t" + FilterLine(lines[i], isFilter));
                }
            }
        }

        return result.ToString();
    }

    private string FilterLine(string line, bool isFilter)
    {
        if (!isFilter)
        {
            return line;
        }

        // Lines containing "  at ", as stack trace frames do, are replaced wholly by "****".
        if (line.Contains("  at "))
        {
            return "****";
        }

        line = line.Replace("Aspose", "");

        // Matches paths rooted at a drive letter, a UNC prefix or '/', ending in a name with an
        // extension: "read C:\in\x.csv" becomes "read [PATH]x.csv".
        string pattern = @"(?:[A-Za-z]:\\|\\\\|/)(?:[\w\s\-.]+[\\/])*[\w\s\-.]+\.\w+";
        // Replace paths with their file name
        var result = System.Text.RegularExpressions.Regex.Replace(line, pattern, match =>
        {
            string path = match.Value;
            string fileName = System.IO.Path.GetFileName(path);

            return @"[PATH]" + fileName;
        });

        // A line emptied by these replacements is shown as "****" rather than left blank.
        if (string.IsNullOrWhiteSpace(result))
        {
            return "****";
        }

        return result;
    }
}
