/*
 * Runs a polling import service. A constructor loads settings, script assemblies and document
 * licenses; Execute then starts PollingLoop on a background thread, and Stop cancels that thread
 * through a shared token and a pulse on _monitor. Each poll registers the service in the database
 * on its first pass and checks for configuration changes, publish requests and recycling. Inside
 * the configured days and hours it also validates the license and configuration, resumes pending
 * processes, and imports from the accounts mapped to this service, choosing the work by account
 * type. Restart and publish conditions leave the loop by rethrowing out of the thread, and the
 * static IsExecutionFinished flag tells Stop whether a poll is still running. The logging helpers
 * write to the current log file and to the caller's progress sink, and the mail helpers send error
 * notices, license warnings and the monthly license report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text.Json;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;

using Aspose.Email;

using Telerik.Reporting;
using Telerik.Reporting.Processing;

using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Triggers;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.DossierManager;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Trainers;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;

using Brateria.Enterprise.Activities.Validation.Settings;

using Brateria.Enterprise.Structures;

using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.DossierManager.Services;

using License = Brateria.Enterprise.Core.Settings.License;

namespace Brateria.Enterprise.Core;

public sealed partial class Importer : IMessageSender, IDisposable
{
    /// <summary>
    /// Holds the thread that Execute creates to run PollingLoop. The public setter lets a host read
    /// the reference or replace it, but replacing it does not stop the running thread.
    /// </summary>
    private Thread _threadWorker;
    public Thread ThreadWorker
    {
        get { return _threadWorker; }
        set { _threadWorker = value; }
    }

    /// <summary>
    /// Backing field for the out-of-memory count. CheckMemoryValid reads it before every poll,
    /// before every account and between import passes, and any positive value makes it throw
    /// RestartRequiredException when the process is not user-interactive.
    /// </summary>
    private int _outOfMemoryExceptionCounter;
    public int OutOfMemoryExceptionCounter
    {
        get { return _outOfMemoryExceptionCounter; }
        set { _outOfMemoryExceptionCounter = value; }
    }

    /// <summary>
    /// Stays true until the first poll has synchronized the database, read the service settings and
    /// mapped the accounts. It is cleared only at the end of that block, so a failure anywhere in
    /// the first-poll setup makes the next poll repeat the whole setup.
    /// </summary>
    public bool IsFirstPolling { get; set; } = true;
    /// <summary>
    /// PollingLoop waits on this object between polls, and Stop pulses it under the same lock. The
    /// wait can therefore be cut short instead of running for the full interval.
    /// </summary>
    private readonly object _monitor = new object();
    /// <summary>
    /// Serializes appends to the log file among threads that share this instance, so lines from
    /// worker threads do not interleave inside one write.
    /// </summary>
    private readonly object _thisLock = new object();
    private CoreSettings _baseSettings;
    /// <summary>
    /// Expands placeholders in error mail bodies through ConvertText. It is also handed to
    /// ReportDataHandler in the resume methods, while the polling loop builds its helper with null
    /// instead.
    /// </summary>
    private FieldPopulator _pop;
    /// <summary>
    /// Progress sink supplied by the caller, which receives the formatted log lines. The service
    /// constructor never sets it, so every report to it goes through the null-conditional operator
    /// and is simply skipped there.
    /// </summary>
    private IProgress<ProgressMessage> _synch;
    /// <summary>
    /// Starts at -1 until Execute stores the real index. PollingLoop uses it as the fallback thread
    /// id only when it is zero or more; otherwise it asks Global.ResolveServiceIndex.
    /// </summary>
    private int _serviceIndex = -1;
    public int ServiceIndex => _serviceIndex;
    private bool _isRunAsService;
    /// <summary>
    /// Created by Execute from the ServiceRecycling:IntervalMinutes setting. Before Execute runs it
    /// is null, so CaptureProcessingStart returns null and MarkProcessingStarted does nothing.
    /// </summary>
    private ServiceRecycleMonitor _serviceRecycleMonitor;
    /// <summary>
    /// Remembers which objects or accounts already received an error mail and when. Entries older
    /// than ErrorNotificationInterval seconds are pruned before each check, so the same error can
    /// be mailed again once that interval has passed.
    /// </summary>
    private readonly List<NotificationTracking> _notificationTrackingList = new List<NotificationTracking>();
    /// <summary>
    /// Built lazily by ResumeInternalProcessing when dossier balancing is enabled. The first poll
    /// resets it to null, so it is rebuilt with the account keys of the freshly loaded service
    /// settings.
    /// </summary>
    private DossierProcessBalancer _dossierBalancer;
    /// <summary>
    /// Routes ProgressMessage reports into UpdateProgress. The service constructor leaves it null,
    /// and PollingLoop creates it at the top of each poll before anything reports through it.
    /// </summary>
    private IProgress<ProgressMessage> _progress;
    /// <summary>
    /// Linked token source created by Execute, so either the caller's token or Stop can cancel it.
    /// Invalid accounts, a stop-service validation result and failed resume setup also cancel it,
    /// which ends the loop at its next cancellation check.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Workflow ids that cannot be processed because one of their components failed a
    /// database-preview check. ValidateConfiguration clears and rebuilds the list on every
    /// validated poll.
    /// </summary>
    public List<Guid> UnprocessableWorkflowIds { get; private set; } = new List<Guid>();
    /// <summary>
    /// Name of the activated configuration file captured when the thread starts. Each poll compares
    /// it with the current name to detect a switch or a deactivation.
    /// </summary>
    private string _activeConfig;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Constructor used when running as a service. It reads brateria.appsettings.json from the
    /// folder of the executing assembly, and the file is required, so a missing file throws before
    /// any other setup. Global URLs are set first, then the assembly resolver, settings, script
    /// assemblies and licenses are loaded in that order. A settings failure propagates out of the
    /// constructor, while a Foxit failure is only logged.
    /// </summary>
    public Importer(bool isRunAsService)
    {
        // brateria.appsettings.json must exist beside the executing assembly. The path is
        // unescaped so that folders with spaces or other escaped characters resolve.
        _configuration = new ConfigurationBuilder()
            .SetBasePath(Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(new Uri(Assembly.GetExecutingAssembly().Location)).Path))))
            .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true)
            .Build();

        // Global values are process-wide. Every constructor that reads configuration overwrites
        // them, so the last Importer built decides these values.
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        // An empty or whitespace value leaves whatever Global.PortalBaseUrl already held; a value
        // that is not an absolute URI makes the Uri constructor throw out of the constructor.
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("PortalBaseUrl").Value))
        {
            Global.PortalBaseUrl = new Uri(_configuration.GetSection("PortalBaseUrl").Value);
        }
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("ApiBaseUrl").Value))
        {
            Global.ApiBaseUrl = _configuration.GetSection("ApiBaseUrl").Value.EndsWith("/")
                ? new Uri(_configuration.GetSection("ApiBaseUrl").Value)
                : new Uri(_configuration.GetSection("ApiBaseUrl").Value + "/");
        }

        _isRunAsService = isRunAsService;
        // Registered before LoadSettings and LoadScriptAssembly, so that types those steps need
        // from script or plugin assemblies can be found through AssemblyResolver while they load.
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        // LoadSettings logs and rethrows any failure, so an Importer is never built without a
        // loaded configuration.
        LoadSettings(_configuration);
        // Needs the project folder and project list prepared by the settings load, because it
        // builds each "Assemblies" path from them.
        LoadScriptAssembly();
        LoadAsposeLicenses();
        // A failed PDF engine start is logged without sending mail, and construction continues.
        // AddErrMessage can log here because LoadSettings has already succeeded.
        try
        {
            FoxitInitializer.InitializeEngine();
        }
        catch (Exception ex)
        {
            // Passing the typed null selects the overload that takes a BaseDocumentProcess, so no
            // process id prefix is added and no exception is attached to a process.
            AddErrMessage("Error loading Foxit license: " + ex.Message, ex, (BaseDocumentProcess)null, false);
        }
        // Created last, after the configuration has been loaded.
        _pop = new FieldPopulator();
    }

    /// <summary>
    /// Constructor for interactive hosts that pass their own progress sink. Unlike the service
    /// constructor, it takes the assembly folder directly from Location without the Uri round trip,
    /// and it reports the Foxit failure through _progress instead of AddErrMessage.
    /// </summary>
    public Importer(IProgress<ProgressMessage> synch)
    {
        // The JSON file is required and is reloaded when it changes on disk, so sections read
        // later through _configuration see the new values.
        _configuration = new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
            .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true).Build();
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        Global.ExecutingAssembly = ExecutingAssembly.Service;
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("PortalBaseUrl").Value))
        {
            Global.PortalBaseUrl = new Uri(_configuration.GetSection("PortalBaseUrl").Value);
        }
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("ApiBaseUrl").Value))
        {
            Global.ApiBaseUrl = _configuration.GetSection("ApiBaseUrl").Value.EndsWith("/")
                ? new Uri(_configuration.GetSection("ApiBaseUrl").Value)
                : new Uri(_configuration.GetSection("ApiBaseUrl").Value + "/");
        }
        // Created before LoadSettings so that the Foxit catch below can report through it.
        // UpdateProgress in turn writes to the log and to _synch.
        _progress = new ConsoleProgress<ProgressMessage>(data => UpdateProgress(data));

        // Must be assigned before LoadSettings, because AddMessage reports the "Loaded
        // configuration file" line to _synch.
        _synch = synch;

        LoadSettings(_configuration);
        LoadScriptAssembly();
        LoadAsposeLicenses();
        try
        {
            FoxitInitializer.InitializeEngine();
        }
        catch (Exception ex)
        {
            // A failure here is only reported to the progress sink and never rethrown.
            _progress.Report(new ProgressMessage("Error loading Foxit license: " + ex.Message));
        }

        _pop = new FieldPopulator();
    }

    /// <summary>
    /// Takes the configuration from the caller instead of reading brateria.appsettings.json. A null
    /// configuration is rejected.
    /// </summary>
    public Importer(IProgress<ProgressMessage> synch, IConfiguration configuration)
    {
        // Everything after this matches the desktop constructor, except that the configuration
        // comes from the caller.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        Global.ExecutingAssembly = ExecutingAssembly.Service;
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("PortalBaseUrl").Value))
        {
            Global.PortalBaseUrl = new Uri(_configuration.GetSection("PortalBaseUrl").Value);
        }
        if (!string.IsNullOrWhiteSpace(_configuration.GetSection("ApiBaseUrl").Value))
        {
            Global.ApiBaseUrl = _configuration.GetSection("ApiBaseUrl").Value.EndsWith("/")
                ? new Uri(_configuration.GetSection("ApiBaseUrl").Value)
                : new Uri(_configuration.GetSection("ApiBaseUrl").Value + "/");
        }
        // Same order as the other constructors: progress routing, caller sink, settings, script
        // assemblies, licenses, then the PDF engine.
        _progress = new ConsoleProgress<ProgressMessage>(data => UpdateProgress(data));

        _synch = synch;

        LoadSettings(_configuration);
        LoadScriptAssembly();
        LoadAsposeLicenses();
        try
        {
            FoxitInitializer.InitializeEngine();
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("Error loading Foxit license: " + ex.Message));
        }

        _pop = new FieldPopulator();
    }

    /// <summary>
    /// Lightweight constructor that sets up only assembly resolution, progress routing, the Aspose
    /// licenses and the FieldPopulator. No configuration or settings are loaded, so _configuration
    /// and _baseSettings stay null until LoadSettings is called. AddMessage skips the log file
    /// while BaseSettings is null.
    /// </summary>
    public Importer(IProgress<ProgressMessage> synch, bool bTestConstructor)
    {
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        _progress = new ConsoleProgress<ProgressMessage>(data => UpdateProgress(data));

        _synch = synch;

        LoadAsposeLicenses();

        _pop = new FieldPopulator();
    }

    /// <summary>
    /// Reads straight through _baseSettings, so it requires a constructor or LoadSettings to have
    /// loaded the settings first.
    /// </summary>
    public FolderSettings FolderSettings
    {
        get { return _baseSettings.FolderSettings; }
    }

    /// <summary>
    /// Runs in every constructor. An exception from either license load is not caught here and
    /// propagates out of the constructor.
    /// </summary>
    private void LoadAsposeLicenses()
    {
        // The license file is named without a folder, so the license call decides where it is
        // looked up.
        new Aspose.Email.License().SetLicense("Aspose.Total.NET.lic");

        // Loads the licenses for the Aspose components used by the file converter activity.
        new Brateria.Enterprise.Activities.FileConverter.LicenseHandler().LoadAsposeLicenses();
    }

    /// <summary>
    /// Either returns true or throws. In an interactive session the counter is ignored so a console
    /// run keeps going. The RestartRequiredException reaches PollingLoop's restart handler, which
    /// waits 60 seconds and rethrows when not interactive.
    /// </summary>
    public bool CheckMemoryValid()
    {
        if (OutOfMemoryExceptionCounter > 0 && !Environment.UserInteractive)
        {
            // _progress must already exist; PollingLoop assigns it at the top of each poll before
            // its first call here.
            _progress.Report(new ProgressMessage("Attempting to resolve memory issues... Restarting service!"));
            throw new RestartRequiredException("Attempting to resolve memory issues... Restarting service!");
        }
        return true;
    }

    /// <summary>
    /// Both members delegate to the recycle monitor, which exists only after Execute; before that
    /// they return null or do nothing.
    /// </summary>
    internal long? CaptureProcessingStart() => _serviceRecycleMonitor?.CaptureProcessingStart();

    internal void MarkProcessingStarted(long? startedAt = null) => _serviceRecycleMonitor?.MarkProcessingStarted(startedAt);

    /// <summary>
    /// Resolve an assembly from the script assemblies paths in SETTINGS profiles
    /// </summary>
    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        // All resolution rules live in AssemblyResolver; this handler only forwards the event.
        return AssemblyResolver.CurrentDomain_AssemblyResolve(sender, args);
    }

    /// <summary>
    /// Loads script assemblies first for the loaded project, keyed by Global.LoadedConfigId, and
    /// then for every project in ProjectsCollection. Each project uses an "Assemblies" folder next
    /// to its project file, so a project at C:\p\x.proj loads from C:\p\Assemblies.
    /// </summary>
    private void LoadScriptAssembly()
    {
        var projectAssemblyFolder = Path.Combine(Global.LoadedProjectFolder, "Assemblies");
        new ScriptAssemblyLoader().LoadScriptAssemblies(projectAssemblyFolder, Global.LoadedConfigId);

        foreach (var project in ProjectsCollection.Projects)
        {
            new ScriptAssemblyLoader().LoadScriptAssemblies(Path.Combine(Path.GetDirectoryName(project.ProjectPath), "Assemblies"), project.ProjectId);
        }
    }

    /// <summary>
    /// Used to find the license report templates that ship beside the executing assembly.
    /// </summary>
    public static string GetAssemblyDirectory()
    {
        string codeBase = Assembly.GetExecutingAssembly().Location;
        // Through Uri, so a Linux path ("/opt/...") is a file path and not taken for a host name.
        UriBuilder uri = new UriBuilder(new Uri(codeBase));
        // Unescaping turns encoded characters in the URI path back into file system characters, so
        // %20 becomes a space.
        string path = Uri.UnescapeDataString(uri.Path);
        return Path.GetDirectoryName(path);
    }

    /// <summary>
    /// Returns the full unescaped path of the executing assembly, built the same way as
    /// GetAssemblyDirectory but without taking the folder.
    /// </summary>
    public static string GetAssemblyFileName()
    {
        string codeBase = Assembly.GetExecutingAssembly().Location;
        // Through Uri, so a Linux path ("/opt/...") is a file path and not taken for a host name.
        UriBuilder uri = new UriBuilder(new Uri(codeBase));
        return Uri.UnescapeDataString(uri.Path);
    }

    /// <summary>
    /// Setting which should persist between runs
    /// </summary>
    public CoreSettings BaseSettings
    {
        get { return _baseSettings; }
    }

    /// <summary>
    /// Method to load the setting which should persist between runs
    /// </summary>
    public void LoadSettings(IConfiguration configuration)
    {
        // A new CoreSettings replaces any earlier one before loading begins, so a failed load
        // leaves an empty settings object rather than the previous one.
        _baseSettings = new CoreSettings();

        try
        {
            // Resolves the file name of the currently activated configuration, using the
            // connection string named "Brateria" from the supplied configuration.
            var fileName = _baseSettings.GetActivatedConfigFileName(configuration.GetConnectionString("Brateria"));

            // Now load the settings
            _baseSettings.LoadFromXml(fileName);

            // Refreshed after loading so that the "Loaded configuration file" line goes to the log
            // file of the new settings.
            UpdateCurrentLogFileName();

            AddMessage("Loaded configuration file: " + fileName, 0);
        }
        catch (Exception ex)
        {
            // The stack trace is put into the message text as well, then the exception is rethrown
            // so the constructor or caller fails.
            AddErrMessage("Error loading settings: " + ex.Message + " - " + ex.StackTrace, ex, (BaseDocumentProcess)null, false);
            throw;
        }
    }

    // Starts background-thread:
    public void Execute(int serviceIndex, CancellationToken cancellationToken = default, bool isRunAsService = false)
    {
        _serviceIndex = serviceIndex;
        _isRunAsService = isRunAsService;
        // The interval is passed as the raw configuration string, which is null when no
        // configuration was loaded. Recycle notices are logged through AddMessage with no process
        // id.
        _serviceRecycleMonitor = new ServiceRecycleMonitor(
            _configuration?["ServiceRecycling:IntervalMinutes"],
            isRunAsService,
            message => AddMessage(message, 0));

        try
        {
            // AccountList is static and filled by the settings load; an empty list means no
            // configuration has been activated on this machine.
            if (!CoreSettings.AccountList.Any())
                throw new Exception("There is no configuration file set on this machine. Please select one using the setup application.");

            // Must exist before the thread starts, because PollingLoop reads _cts.Token from its
            // first poll on. Cancelling either the caller's token or this source stops polling.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // As a background thread it does not keep the process alive on its own; a host that
            // wants to wait for a poll uses Stop.
            ThreadWorker = new Thread(PollingLoop) { IsBackground = true };
            ThreadWorker.Start();
        }
        catch (Exception ex)
        {
            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, (BaseDocumentProcess)null, true);
            throw;
        }
    }

    /// <summary>
    /// Shuts the PDF engine down first, then cancels and wakes the polling thread. Outside an
    /// interactive session it blocks until IsExecutionFinished turns true, with no time limit.
    /// Interactive callers return right after signalling. It needs Execute to have created _cts.
    /// </summary>
    public void Stop()
    {
        FoxitInitializer.ShutdownEngine();

        // Only a message; the same condition is checked again after cancelling.
        if (IsExecutionFinished)
        {
            AddBlockMessage("Service stop was requested. Application is not currently processing and will be stopped", 0);
        }

        // Wake up the sleeping loop so it can exit
        lock (_monitor)
        {
            // Cancel and PulseAll happen while holding _monitor, the lock the polling loop waits
            // on. A loop blocked in Monitor.Wait therefore wakes, sees the cancelled token and
            // exits.
            _cts.Cancel();
            System.Threading.Monitor.PulseAll(_monitor);
        }

        if (!IsExecutionFinished)
        {
            AddBlockMessage("Service stop was requested. Application is in progress and will attempt to wait for processing to finish", 0);
            if (!Environment.UserInteractive)
            {
                // Checks the flag once a second. PollingLoop sets the flag at the end of each
                // poll, on cancellation and in its finally block.
                while (!IsExecutionFinished)
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }

    /// <summary>
    /// Disposes only the token source. It does not stop the worker thread, so Stop should run
    /// first.
    /// </summary>
    public void Dispose()
    {
        _cts?.Dispose();
    }

    /// <summary>
    /// Static, so one value is shared by every Importer in the process. Each poll sets it false at
    /// the start and true when the poll ends, is cancelled or fails.
    /// </summary>
    public static bool IsExecutionFinished { get; set; }

    // Thread entry:
    private void PollingLoop()
    {
        // Environment.MachineName holds the NetBIOS name, which Windows limits to 15 characters. A
        // host name of 15 characters or fewer uses it, and a longer host name uses the full DNS
        // host name so the service is not registered under a truncated name.
        var machineName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName();
        // A non-negative index from Execute wins; otherwise Global.ResolveServiceIndex is asked,
        // with 1 as its argument.
        int fallbackThreadId = ServiceIndex >= 0 ? ServiceIndex : Global.ResolveServiceIndex(1);
        // Captured once for the life of the thread. Later polls compare the current activated file
        // name against this value.
        _activeConfig = _baseSettings.GetActivatedConfigFileName(_configuration.GetConnectionString("Brateria"));

        try
        {
            while (true)
            {
                // Covers the service constructor, which never creates _progress, and is checked on
                // every poll.
                if (_progress == null) _progress = new ConsoleProgress<ProgressMessage>(data => UpdateProgress(data));

                if (!CheckMemoryValid())
                {
                    return;
                }
                // From here until the end of the poll, Stop sees work in progress and waits.
                IsExecutionFinished = false;

                // Refreshed each poll, so log lines go to the current log file.
                UpdateCurrentLogFileName();

                // A fresh helper per poll, bound to the current cancellation token. Its first
                // argument is null, unlike the resume methods, which pass _pop.
                var helper = new ReportDataHandler(null, _progress, _cts.Token);

                try
                {
                    AddMessage("===============================================Polling Start===============================================", 0);

                    // check license on first run
                    if (IsFirstPolling) ValidateLicense();

                    try
                    {
                        // First-poll setup. The database and the service are synchronized, the
                        // service id is resolved, settings are read, workflow database ids are
                        // mapped, and activated and preferred accounts are mapped. Any failure is
                        // logged and rethrown as FailedDatabaseConnectionException, which the
                        // general catch below turns into a wait and a retry.
                        if (IsFirstPolling)
                        {
                            helper.SynchronizeDatabase(BaseSettings, true);

                            helper.SynchronizeService(BaseSettings, ServiceTypes.Process);

                            // A positive id from an earlier poll or from the host is kept.
                            // Otherwise the id is looked up by machine name, fallback thread id
                            // and service type.
                            if (Global.ActiveServiceId <= 0)
                                Global.ActiveServiceId = helper.GetActiveServiceId(BaseSettings.DataBaseSettings, machineName, fallbackThreadId, ServiceTypes.Process);

                            // Replaces the service settings as a whole, which also empties any
                            // account mappings from an earlier attempt.
                            ActiveServiceSettings = helper.GetActiveServiceSettings(_baseSettings.DataBaseSettings);
                            // Dropped so that ResumeInternalProcessing rebuilds the balancer from
                            // the new account mappings.
                            _dossierBalancer = null;

                            // These three flags are forced on regardless of what the database
                            // returned.
                            ActiveServiceSettings.IsProcessNewObjects = true;
                            ActiveServiceSettings.IsProcessPendingBatches = true;
                            ActiveServiceSettings.IsProcessPendingRuleMatching = true;

                            // Both lists are split on ';' with empty entries removed, so "3;;7"
                            // gives ["3","7"]. An entry of -1 selects every enabled account.
                            var activatedAccounts = ActiveServiceSettings.ActivatedAccounts?.Split(";", StringSplitOptions.RemoveEmptyEntries);
                            var preferredAccounts = ActiveServiceSettings.PreferredAccounts?.Split(";", StringSplitOptions.RemoveEmptyEntries);

                            // Links each workflow profile to its database row by matching
                            // ObjectGuid to the profile Id. Profiles without a matching row keep
                            // their previous IdDb.
                            var wfs = helper.GetWorkflowsByProject(_baseSettings.DataBaseSettings, Global.ActiveProjectId);
                            foreach (Workflow wfProf in ProfilesCollection.WorkflowProfiles)
                            {
                                var wfdb = wfs.FirstOrDefault(p => p.ObjectGuid == wfProf.Id);
                                if (wfdb is not null)
                                {
                                    wfProf.IdDb = wfdb.Id;
                                }
                            }

                            // For each enabled account, each id in the activated list is parsed
                            // and compared with the account's database id. With the list "-1"
                            // every enabled account is mapped from its IdDb to its Id; with "5"
                            // only the account whose IdDb is 5 is mapped.
                            foreach (var account in CoreSettings.AccountList.Where(p => p.Enabled))
                            {
                                foreach (var actAcId in activatedAccounts)
                                {
                                    try
                                    {
                                        // A non-numeric entry makes int.Parse throw; the catch
                                        // logs it and moves to the next entry, so one bad entry
                                        // does not stop the mapping.
                                        var actAid = int.Parse(actAcId);
                                        if (actAid == -1 || account.IdDb == actAid)
                                            ActiveServiceSettings.MappedActivatedAccountIds.Add(account.IdDb, account.Id);
                                    }
                                    catch (Exception)
                                    {
                                        AddMessage("--> Error setting MappedActivatedAccountId " + actAcId, 0);
                                    }
                                }

                                // Preferred accounts are mapped in the same way, into
                                // MappedPreferredAccountIds, which ResumeInternalProcessing
                                // searches before the activated accounts.
                                foreach (var actAcId in preferredAccounts)
                                {
                                    try
                                    {
                                        var prefAid = int.Parse(actAcId);
                                        if (prefAid == -1 || account.IdDb == prefAid)
                                            ActiveServiceSettings.MappedPreferredAccountIds.Add(account.IdDb, account.Id);
                                    }
                                    catch (Exception)
                                    {
                                        AddMessage("--> Error setting MappedPreferredAccountId " + actAcId, 0);
                                    }
                                }
                            }

                            // Reached only after every mapping step, so any earlier exception
                            // leaves the setup to be repeated on the next poll.
                            IsFirstPolling = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AddErrMessage("Error synchronizing database: " + ex.Message, ex, (BaseDocumentProcess)null, false);
                        // The original exception type is replaced; only its message is carried
                        // into the new exception.
                        throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + ex.Message);
                    }

                    // Marked Started on every poll, including polls that fall outside the polling
                    // window.
                    helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Started);

                    var fileName = _baseSettings.GetActivatedConfigFileName(_configuration.GetConnectionString("Brateria"));
                    // Only services react. If the file name changed to another non-empty name, a
                    // PublishRequiredException is thrown, which is rethrown out of the thread. An
                    // empty name means the configuration was deactivated: the service is marked
                    // Stopped and the thread ends normally.
                    if (_isRunAsService && !_activeConfig.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            _progress.Report(new ProgressMessage("Activated config changed to '" + fileName + "'... Restarting service!"));
                            throw new PublishRequiredException("Activated config changed to '" + fileName + "'... Restarting service!");
                        }
                        else
                        {
                            _progress.Report(new ProgressMessage("Activated config was deactivated... Stopping service!"));
                            helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);
                            AddMessage("===============================================Polling End===============================================", 0);
                            return;
                        }
                    }

                    // A pending publish is first looked for against the activated configuration
                    // file. Only if none is found is the database asked whether the service
                    // settings changed. Either result restarts through PublishRequiredException.
                    if (_isRunAsService)
                    {
                        var isPublishPending = _baseSettings.CheckPublishPending(_baseSettings.GetActivatedConfigFileName(_configuration.GetConnectionString("Brateria")));
                        if (!isPublishPending)
                        {
                            isPublishPending = helper.UpdateServiceServiceSettingsChanged(_baseSettings.DataBaseSettings);
                        }

                        if (isPublishPending)
                        {
                            _progress.Report(new ProgressMessage("Publish pending... Restarting service!"));
                            AddMessage("===============================================Polling End===============================================", 0);
                            throw new PublishRequiredException("Publish pending... Restarting service!");
                        }

                        // When the recycle interval has elapsed, the service restarts with the
                        // monitor's own message through the same publish exception path.
                        if (_serviceRecycleMonitor?.IsDue == true)
                        {
                            var restartMessage = _serviceRecycleMonitor.RestartMessage;
                            _progress.Report(new ProgressMessage(restartMessage));
                            AddMessage("===============================================Polling End===============================================", 0);
                            throw new PublishRequiredException(restartMessage);
                        }
                    }

                    // PollingDays holds seven true or false entries separated by ';', indexed by
                    // DayOfWeek, where Sunday is 0. "false;true;true;true;true;true;false" enables
                    // Monday to Friday. A malformed entry, or fewer entries than the day index
                    // needs, throws; the general catch logs this and waits.
                    var isBetweenStartAndEnd = false;
                    if (ActiveServiceSettings.PollingDays.Split(';').Select(p => bool.Parse(p)).ToList()[(int)DateTime.Now.DayOfWeek])
                    {

                        // Same-day window: 08:00 to 18:00 is open at 12:00 and closed at 19:00.
                        // Both bounds are exclusive, so exactly 08:00 is outside.
                        if (ActiveServiceSettings.PollingStartTime.TimeOfDay < ActiveServiceSettings.PollingEndTime.TimeOfDay)
                        {
                            isBetweenStartAndEnd = (ActiveServiceSettings.PollingStartTime.TimeOfDay < DateTime.Now.TimeOfDay && ActiveServiceSettings.PollingEndTime.TimeOfDay > DateTime.Now.TimeOfDay);
                        }
                        // A start later than the end means an overnight window: 22:00 to 06:00 is
                        // open at 23:00 and at 05:00 but closed at 12:00. Equal start and end
                        // match neither branch, so the window never opens.
                        if (ActiveServiceSettings.PollingStartTime.TimeOfDay > ActiveServiceSettings.PollingEndTime.TimeOfDay)
                        {
                            isBetweenStartAndEnd = (ActiveServiceSettings.PollingStartTime.TimeOfDay < DateTime.Now.TimeOfDay || ActiveServiceSettings.PollingEndTime.TimeOfDay > DateTime.Now.TimeOfDay);
                        }
                    }

                    // Outside the window nothing is validated or imported. The poll goes straight
                    // to the end marker, marks the service Paused and waits.
                    if (isBetweenStartAndEnd)
                    {
                        // Version info
                        var version = Assembly.GetExecutingAssembly().GetName().Version;

                        // Logs the assembly version, the settings' last-modified time and the OS
                        // process id at the start of each processing poll.
                        AddMessage("Version " + version?.ToString() + " - Last saved: " + this.BaseSettings.ModifiedDateTime.ToString() + " - Process Id: " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), 0);

                        // check license every run
                        ValidateLicense();

                        // validate before beginning
                        AddMessage("Validating Configuration", 0);
                        // Each non-Ok result becomes an exception for the outer handlers.
                        // ErrorRestartRequired goes to the restart handler. ErrorIgnorePolling
                        // goes to the general handler, which waits and retries. ErrorStopService
                        // cancels first, so the general handler sees cancellation, marks the
                        // service Stopped and ends the thread.
                        var res = ValidateConfiguration();
                        switch (res)
                        {
                            case ValidationResult.ErrorIgnorePolling:
                                throw new FailedDatabaseConnectionException("Database connection failed. Retrying next polling...");
                            case ValidationResult.ErrorRestartRequired:
                                throw new RestartRequiredException("Configuration is not valid!");
                            case ValidationResult.ErrorStopService:
                                _cts.Cancel();
                                throw new InvalidAccountException("Configuration is not valid!");
                        }

                        // One accumulator shared by every connector for the whole poll, so objects
                        // imported by earlier accounts stay visible to later ones.
                        List<ImportedObject> cumObjs = new List<ImportedObject>();
                        bool allowProcessing = true;

                        // generate the monthly license report
                        try
                        {
                            if (allowProcessing)
                            {
                                try
                                {
                                    // The report period is the month before the current UTC month;
                                    // a run in January reports December of the previous year.
                                    // GenerateLicenseReport itself ensures that automatic reports
                                    // go out once a month.
                                    GenerateLicenseReport(helper, false, BaseSettings, DateTime.UtcNow.AddMonths(-1), LicenseSettings.License);
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("Error generating license report: " + ex.Message, ex, (BaseDocumentProcess)null, false);
                                }

                                try
                                {
                                    // Failures here are logged with mail enabled, but processing
                                    // of the accounts still goes ahead.
                                    ResumeProcesses(ActiveServiceSettings);
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("Error resuming internal pending processes: " + ex.Message, ex, (BaseDocumentProcess)null, true);
                                }
                            }
                        }
                        catch (FailedDatabaseConnectionException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            _cts.Cancel();
                            throw new InvalidDatabaseConnectionException("Error connecting to Brateria database: " + ex.Message);
                        }

                        if (allowProcessing)
                        {
                            // check status of each account
                            var selectedAccounts = CoreSettings.AccountList.Where(p => ActiveServiceSettings.MappedActivatedAccountIds.ContainsKey(p.IdDb)).ToList();
                            AddBlockMessage("Number of accounts enabled for this service: " + selectedAccounts.Count, 0);
                            foreach (BaseAccountSettings accountEnum in selectedAccounts)
                            {
                                // Memory is checked before each account as well as at the start of
                                // each poll.
                                if (!CheckMemoryValid())
                                {
                                    return;
                                }

                                // On cancellation the thread ends without a Paused or Stopped
                                // update; the finally block still unloads the recognition engine.
                                if (_cts.Token.IsCancellationRequested)
                                {
                                    IsExecutionFinished = true;
                                    _progress.Report(new ProgressMessage("Application was stopped! No further processing will be done", 0, ProgressTypes.Block));
                                    return;
                                }

                                AddMessage("Validating account: " + accountEnum.Name, 0);
                                // An invalid account cancels the whole service, not just this
                                // account. The exception reaches the general handler, which sees
                                // the cancellation, marks the service Stopped and returns.
                                if (!ValidateAccount(accountEnum))
                                {
                                    _cts.Cancel();
                                    throw new InvalidAccountException("Account '" + accountEnum.Name + "' is not valid!");
                                }

                                // Script-triggered accounts log their script class instead of a
                                // host name.
                                if (accountEnum.TriggerType != TriggerTypes.Script)
                                {
                                    AddBlockMessage("Connecting to account: " + accountEnum.HostName, 0);
                                }
                                else
                                {
                                    AddBlockMessage("Executing import script: " + (accountEnum.Trigger as TriggerScript).ScriptClass, 0);
                                }

                                try
                                {
                                    // Normally runs once. It repeats only while
                                    // ShouldRepeatScriptAccount reports more work, and every pass
                                    // checks memory and cancellation first.
                                    while (true)
                                    {
                                        if (!CheckMemoryValid())
                                        {
                                            return;
                                        }

                                        if (_cts.Token.IsCancellationRequested)
                                        {
                                            IsExecutionFinished = true;
                                            _progress.Report(new ProgressMessage("Application was stopped! No further processing will be done", 0, ProgressTypes.Block));
                                            return;
                                        }

                                        // Only the file system branch sets a count, so all other
                                        // account types finish after a single pass.
                                        int processedCount = 0;

                                        switch (accountEnum.AccountType)
                                        {
                                            case AccountTypes.Cleanup:
                                                // Cleanup accounts import nothing; they remove
                                                // outdated download results and working folders.
                                                CleanupOutdatedData(accountEnum, _progress);
                                                break;
                                            case AccountTypes.FileSystem:
                                                var fsConnector = new FileSystemConnector(this, false, _progress, _cts.Token);
                                                processedCount = fsConnector.Import(accountEnum, true, "", cumObjs);
                                                break;
                                            case AccountTypes.Pst:
                                                _progress.Report(new ProgressMessage("Retrieving PST files..."));
                                                var pstFiles = ListPstFiles(accountEnum, accountEnum.HostName);
                                                var pstFileCount = pstFiles.Count;
                                                _progress.Report(new ProgressMessage("PST File count: " + pstFileCount.ToString()));

                                                // Each .pst file is claimed with marker files beside
                                                // it. Files with an .err, .erp, .imp or .bsy marker
                                                // are skipped. A new .bsy marker is created with
                                                // CreateNew, which throws if another service created
                                                // it first; the catch reports that the file is
                                                // taken. Once claimed, the file is checked again in
                                                // case another service finished or removed it in the
                                                // meantime.
                                                for (int pstIndex = 0; pstIndex <= pstFiles.Count - 1; pstIndex++)
                                                {
                                                    if (_cts.Token.IsCancellationRequested)
                                                    {
                                                        _progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Block));
                                                        return;
                                                    }

                                                    var pstFile = pstFiles[pstIndex].FullName;
                                                    try
                                                    {
                                                        // With a.pst and a.pst.imp in the folder, a.pst is
                                                        // reported as already processed and no marker is
                                                        // created.
                                                        if (!File.Exists(pstFile + ".err") && !File.Exists(pstFile + ".erp") && !File.Exists(pstFile + ".imp") && !File.Exists(pstFile + ".bsy"))
                                                        {
                                                            var isAlreadyProcessing = false;
                                                            using (new FileStream(pstFile + ".bsy", FileMode.CreateNew))
                                                            {
                                                                // Re-checked while the .bsy marker is held, because
                                                                // another service may have written a result marker
                                                                // or removed the file between the first check and
                                                                // the marker creation.
                                                                if (!File.Exists(pstFile) || File.Exists(pstFile + ".err") || File.Exists(pstFile + ".erp") || File.Exists(pstFile + ".imp"))
                                                                {
                                                                    isAlreadyProcessing = true;
                                                                }
                                                            }

                                                            if (isAlreadyProcessing)
                                                            {
                                                                _progress.Report(new ProgressMessage($"PST file is already being processed and will be ignored (1): {Path.GetFileName(pstFile)}\t({Path.GetDirectoryName(pstFile)}) ", 0, ProgressTypes.Obsolete));
                                                                // Only the marker this service created is deleted,
                                                                // so the file can be claimed again on a later poll.
                                                                File.Delete(pstFile + ".bsy");
                                                            }
                                                            else
                                                            {
                                                                _progress.Report(new ProgressMessage("Connecting to PST file: " + pstFile));
                                                                var pstConnector = new PstConnector(this, false, _progress, _cts.Token);
                                                                // The index passed is the file's position in the
                                                                // sorted list from ListPstFiles.
                                                                pstConnector.Import(accountEnum, pstIndex, true, "", cumObjs, pstFile);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            _progress.Report(new ProgressMessage($"PST file was already removed or processed by another service: {Path.GetFileName(pstFile)}\t({Path.GetDirectoryName(pstFile)})", 0, ProgressTypes.Obsolete));
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        _progress.Report(new ProgressMessage($"File is already being processed and will be ignored (2): {Path.GetFileName(pstFile)}\t({Path.GetDirectoryName(pstFile)})", 0, ProgressTypes.Obsolete));
                                                    }
                                                }
                                                break;
                                            case AccountTypes.Exchange:
                                                // Mailbox users are processed by index. Cancellation
                                                // stops only this user loop; the code after the
                                                // switch still runs for the account.
                                                for (int userIndex = 0; userIndex < accountEnum.MailAccountUsers.Count; userIndex++)
                                                {
                                                    if (_cts.Token.IsCancellationRequested)
                                                    {
                                                        break;
                                                    }

                                                    if (!CheckMemoryValid())
                                                    {
                                                        return;
                                                    }

                                                    // Disabled mailbox users are skipped without
                                                    // creating a connector.
                                                    if (accountEnum.MailAccountUsers[userIndex].Enabled)
                                                    {
                                                        var mailConnector = MailConnectorFactory.Create(accountEnum, this, false, _progress, _cts.Token);
                                                        mailConnector.Import(accountEnum, userIndex, true, "", cumObjs);
                                                        // Clean-up of empty parent folders runs after each
                                                        // user's import when the account asks for it.
                                                        if (accountEnum.RemoveEmptyParentFolder)
                                                        {
                                                            mailConnector.RemoveEmptyParentFolders();
                                                        }
                                                    }
                                                }
                                                break;
                                            case AccountTypes.Api:
                                                // API accounts are not polled here; their batches
                                                // are picked up by the resume paths, which handle
                                                // AccountTypes.Api.
                                                break;
                                            default:
                                                // An unknown type is caught by the account-level
                                                // handler below.
                                                throw new Exception("Unhandled account type: " + accountEnum.AccountType.ToString());
                                        }

                                        // Runs after every pass over an account, so license
                                        // counters are written even when a script account repeats.
                                        BaseSettings.LicenseSettings.UpdateLicenseFile();

                                        var repeatImport = ShouldRepeatScriptAccount(accountEnum, processedCount);
                                        if (repeatImport)
                                        {
                                            AddMessage($"Continuous execution enabled for account '{accountEnum.Name}'. Restarting script import because {processedCount} batch(es) were processed.", 0);
                                        }

                                        if (!repeatImport)
                                        {
                                            break;
                                        }
                                    }
                                }
                                catch (OutOfVolumeException)
                                {
                                    throw;
                                }
                                catch (InvalidLicenseException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, (BaseDocumentProcess)null, false);
                                    break;
                                }
                            }
                        }
                    }

                    // Every poll that is not interrupted by an exception or a return reaches this
                    // end marker, inside or outside the polling window.
                    AddMessage("===============================================Polling End===============================================", 0);

                    IsExecutionFinished = true;
                    // Paused is written before the cancellation check, which may overwrite it with
                    // Stopped.
                    helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Paused);

                    if (_cts.Token.IsCancellationRequested)
                    {
                        AddBlockMessage("Polling aborted...", 0);
                        helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);
                        return;
                    }

                    // Sleep between polls
                    AddBlockMessage($"Next polling starting in {ActiveServiceSettings.PollingInterval} seconds...", 0);

                    // Blocks for the polling interval in seconds or until Stop pulses _monitor; an
                    // interval of 300 waits up to five minutes. The token is checked again after
                    // waking, so a pulse from Stop ends the thread here.
                    lock (_monitor)
                    {
                        System.Threading.Monitor.Wait(_monitor, TimeSpan.FromSeconds(ActiveServiceSettings.PollingInterval));
                        if (_cts.Token.IsCancellationRequested)
                        {
                            AddBlockMessage("Polling aborted...", 0);
                            helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);
                            return;
                        }
                    }
                }
                catch (Brateria.Enterprise.Common.Exceptions.StopApplicationException ex)
                {
                    AddErrMessage($"Fatal error causing the service to stop: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}", ex, null, false);
                    SendGlobalErrorMailOther(ex, null, null, CoreSettings.MainErrorHandlingSettings.BodyServiceStop.Replace("ActivityType: Import ActivityDescription: ActivityName: ", ""));

                    if (!Environment.UserInteractive)
                    {
                        AddMessage("===============================================Polling End===============================================", 0);

                        IsExecutionFinished = true;
                        AddMessage($"Service stopped because of fatal error: {ex.Message}", 0);
                    }
                    else
                    {
                        AddMessage("===============================================Polling End===============================================", 0);
                    }
                    helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);

                    return;
                }
                catch (RestartRequiredException ex)
                {
                    if (!Environment.UserInteractive)
                    {
                        AddMessage("===============================================Polling End===============================================", 0);

                        IsExecutionFinished = true;
                        AddMessage($"Service will be restarted because of fatal error: {ex.Message}", 0);

                        _progress.Report(new ProgressMessage("Attempting to resolve issues... Restarting service in 60 seconds!"));
                        Thread.Sleep(60000);

                        throw;
                    }
                    else
                    {
                        AddMessage("===============================================Polling End===============================================", 0);
                    }

                    helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);

                    return;
                }
                catch (PublishRequiredException)
                {
                    try
                    {
                        IsExecutionFinished = true;
                        helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);
                    }
                    catch (Exception)
                    {

                    }

                    // rethrow required
                    throw;
                }
                catch (Exception ex)
                {
                    AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, (BaseDocumentProcess)null, false);

                    AddMessage("===============================================Polling End===============================================", 0);

                    IsExecutionFinished = true;
                    if (_cts.Token.IsCancellationRequested)
                    {
                        AddBlockMessage("Polling aborted...", 0);
                        helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped);
                        return;
                    }

                    // Sleep between polls. Without service settings (a first-poll setup that
                    // failed before reading them) the Services default of 60 seconds is used.
                    AddBlockMessage($"Next polling starting in {ActiveServiceSettings?.PollingInterval ?? 60} seconds...", 0);
                    lock (_monitor)
                    {
                        System.Threading.Monitor.Wait(_monitor, TimeSpan.FromSeconds(ActiveServiceSettings?.PollingInterval ?? 60));
                        if (_cts.Token.IsCancellationRequested)
                        {
                            AddBlockMessage("Polling aborted...", 0);
                            // Errors from the state update are swallowed here, because the
                            // database may be what failed.
                            try { helper.UpdateServiceState(_baseSettings.DataBaseSettings, ServiceStates.Stopped); } catch (Exception) { }
                            return;
                        }
                    }
                }
                // After a normal poll or a handled error, the recognition engine is unloaded
                // before the next poll begins.
                Brateria.Enterprise.Activities.Recognition.Engines.AbbyyEngine.UnloadEngine();
                IsExecutionFinished = true;
            }
        }
        finally
        {
            // Runs on every exit from the thread, including rethrown exceptions, so the engine is
            // unloaded and Stop never waits forever.
            Brateria.Enterprise.Activities.Recognition.Engines.AbbyyEngine.UnloadEngine();
            IsExecutionFinished = true;
        }
    }

    /// <summary>
    /// Repeats an account only when the last pass processed at least one batch and the account is a
    /// script-triggered file system account with continuous execution. With 3 batches the import
    /// runs again; with 0 it stops, so repetition lasts until a pass finds nothing.
    /// </summary>
    private static bool ShouldRepeatScriptAccount(BaseAccountSettings account, int processedCount)
    {
        return processedCount > 0 &&
            account.IsContinuousExecution &&
            account.AccountType == AccountTypes.FileSystem &&
            account.TriggerType == TriggerTypes.Script;
    }

    /// <summary>
    /// Lists the .pst files under parentFolder that carry no result or busy marker, sorted as the
    /// account specifies. Unless the account treats a folder as one object, only names matching
    /// FileNamePattern are kept. The list is empty unless the search with ImportRecursive finds at
    /// least one .pst file.
    /// </summary>
    public List<CEFileInfo> ListPstFiles(BaseAccountSettings account, string parentFolder)
    {
        var files = new List<CEFileInfo>();
        var folder = new DirectoryInfo(parentFolder);

        // This search only decides whether to go on; the candidate list below is searched again
        // with ImportPstRecursive.
        var pstFiles = folder.GetFiles("*.pst", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        if (!pstFiles.Any())
        {
            return files;
        }

        IEnumerable<FileInfo> candidates = folder.GetFiles("*.pst", account.ImportPstRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(p => !p.Extension.Equals(".imp") && !p.Extension.Equals(".err") && !p.Extension.Equals(".erp") && !p.Extension.Equals(".bsy") && !p.Extension.Equals(".rdy"));

        // Sorted by name or by creation time; any other sort type throws, and the account-level
        // handler in PollingLoop catches it.
        switch (account.ImportSortType)
        {
            case FileImportSortTypes.FileName:
                candidates = candidates.OrderBy(p => p.Name);
                break;
            case FileImportSortTypes.DateCreated:
                candidates = candidates.OrderBy(p => p.CreationTime);
                break;
            default:
                throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
        }

        foreach (var fi in candidates)
        {
            // Markers are looked up in each file's own folder, so in a recursive search a file in
            // a subfolder is matched with markers in that subfolder. thumbs.db is excluded in any
            // letter case.
            if (fi.Directory.GetFiles(fi.Name + ".imp").Length == 0 &&
                fi.Directory.GetFiles(fi.Name + ".err").Length == 0 &&
                fi.Directory.GetFiles(fi.Name + ".erp").Length == 0 &&
                fi.Directory.GetFiles(fi.Name + ".bsy").Length == 0 &&
                !fi.Name.ToLower().Equals("thumbs.db"))
            {
                files.Add(new CEFileInfo(fi.FullName) { DateCreated = fi.CreationTime, DateModified = fi.LastWriteTime, Size = fi.Length });
            }
        }

        // FolderAsObject accounts skip the name pattern, so every unmarked .pst file is returned.
        if (account.StructureType == StructureTypes.FolderAsObject)
        {
            return files;
        }

        // The pattern is wrapped in a group and anchored at both ends and matched without case, so
        // "a|b" must match a whole name. With "inbox_.*\.pst", "Inbox_2.pst" matches but
        // "old_inbox_2.pst" does not. Matching longer than Global.RegexTimeout milliseconds throws
        // RegexMatchTimeoutException.
        return files.Where(p => Regex.IsMatch(p.Name, "\\A(?:" + account.FileNamePattern + ")\\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout))).ToList();
    }

    /// <summary>
    /// Removes outdated download results and working folders for a Cleanup account. Result paths
    /// are gathered from all non-default workflows, and download exports and zip parts are added
    /// only when IsCleanupDownloadResults is set. Working folders under the temp folder are added
    /// only when IsCleanupWorking is set. Cleanup is called even when every list is empty.
    /// </summary>
    private void CleanupOutdatedData(BaseAccountSettings account, IProgress<ProgressMessage> progress)
    {
        var resultPaths = new List<string>();
        foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault))
        {
            // Paths are collected without duplicates, ignoring case, so "D:\Out" and "d:\out"
            // count as one path.
            if (!resultPaths.Any(p => p.Equals(workflow.ProcessResultPath, StringComparison.OrdinalIgnoreCase)))
            {
                resultPaths.Add(workflow.ProcessResultPath);
            }
        }

        var cleanupHelper = new CleanupHelper(BaseSettings.DataBaseSettings, progress);
        var downloadExports = new List<DownloadExportInstance>();
        var downloadZipParts = new List<DownloadExportInstance>();
        var workingFolders = new List<WorkingFolderInstance>();

        if (account.IsCleanupDownloadResults)
        {
            // The false argument is passed to both generators unchanged; the lists are built from
            // the distinct result paths.
            downloadExports.AddRange(cleanupHelper.GenerateDownloadExportInstances(resultPaths, false));
            downloadZipParts.AddRange(cleanupHelper.GenerateDownloadZipPartInstances(resultPaths, false));
        }

        if (account.IsCleanupWorking)
        {
            workingFolders.AddRange(cleanupHelper.GenerateWorkingFolderInstances(BaseSettings.FolderSettings.TempFolder, false));
        }

        cleanupHelper.Cleanup(workingFolders, downloadExports, downloadZipParts, BaseSettings.FolderSettings.TempFolder);
    }

    /// <summary>
    /// Resumes batches waiting for rule matching in the active project. Each batch is matched to
    /// its account by name, filtered by account Id, and claimed through
    /// LogReturnedExternalActivity. It is then deserialized with its counts merged, its mail is
    /// reloaded, and it goes to the connector for its account type. A failure marks only that batch
    /// as an error and moves on.
    /// </summary>
    private void ResumePendingRuleMatching(List<Guid> accountIds)
    {
        var helper = new ReportDataHandler(_pop, _progress, _cts.Token);
        var processStates = new ProcessStates[] { ProcessStates.RuleMatchPending };
        var activityStates = new ActivityStates[] { ActivityStates.Ready, ActivityStates.Processing };

        // Only RuleMatchPending processes whose activity is Ready or Processing are requested,
        // limited to the active project.
        var batches = helper.GetAllExternalProcesses(BaseSettings.DataBaseSettings, new List<int> { Global.ActiveProjectId }, null, null, null, processStates, activityStates, null);

        foreach (var batch in batches)
        {
            BaseDocumentProcess docProcess = null;
            var objPath = batch.ExternalProcessObjectPath;
            try
            {
                // Accounts are matched by name, ignoring case. A batch whose account is not in
                // this configuration is logged and skipped without being claimed.
                var batchAccount = CoreSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                if (batchAccount == null)
                {
                    AddErrMessage($"Process {batch.ProcessId} with account '{batch.Account}' cannot be found in this configuration", (Exception)null, (BaseDocumentProcess)null, false);
                    continue;
                }

                // The filter compares the account's Id, not its database id.
                if (!accountIds.Contains(batchAccount.Id))
                {
                    continue;
                }

                // A null result means another service already claimed the batch, so it is left
                // alone.
                var proc = helper.LogReturnedExternalActivity(BaseSettings.DataBaseSettings, batch.ProcessId, processStates, activityStates);
                if (proc == null)
                {
                    AddBlockMessage("ProcessId: " + batch.ProcessId.ToString() + " is already being processed and will be ignored", batch.ProcessId);
                    continue;
                }

                if (batch.ProcessState == ProcessStates.RuleMatchPending)
                {
                    AddBlockMessage($"[{Dns.GetHostName()}] Resuming rulematch pending processId: {batch.ProcessId}", batch.ProcessId);

                    // The batch is rebuilt from the serialized process file at the stored path,
                    // and the claimed database row is attached to it.
                    docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);
                    docProcess.EntityProcess = proc;
                    // The larger of the stored and database counts is kept; a file with 3 pages
                    // and a row with 5 gives 5. PageLicenseCountRemoved is then set to the merged
                    // license count.
                    docProcess.PageCount = Math.Max(docProcess.PageCount, docProcess.EntityProcess.PageCount);
                    docProcess.AnoPageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, docProcess.EntityProcess.PageLicenseCount);
                    docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;

                    if (docProcess.AccountSettings == null)
                    {
                        // Falls back to the account found by name when the serialized batch
                        // carries no account.
                        docProcess.AccountSettings = CoreSettings.AccountList.FirstOrDefault(p => p.Name.Equals(batch.Account, StringComparison.OrdinalIgnoreCase));
                    }

                    if (docProcess.AccountSettings == null)
                    {
                        throw new Exception("An account with name '" + batch.Account + "' does not exist in this project");
                    }

                    var account = docProcess.AccountSettings;

                    // The original message is reloaded by file extension, ignoring case. Any
                    // extension other than .eml or .msg skips the batch without rule matching.
                    if (!string.IsNullOrWhiteSpace(docProcess.CurrentMessagePath))
                    {
                        switch (Path.GetExtension(docProcess.CurrentMessagePath).ToLower())
                        {
                            case ".eml":
                                docProcess.CurrentMessage = MailMessage.Load(docProcess.CurrentMessagePath, new EmlLoadOptions());
                                break;
                            case ".msg":
                                docProcess.CurrentMessage = MailMessage.Load(docProcess.CurrentMessagePath, new MsgLoadOptions());
                                break;
                            default:
                                continue;
                        }
                    }

                    // File system accounts accept four trigger types for FolderSeparate and two
                    // for FolderAsObject. Other structure types end without rule matching, and PST
                    // accounts are not supported.
                    try
                    {
                        switch (account.AccountType)
                        {
                            case AccountTypes.Api:
                                var apiConnector = new FileSystemConnector(this, false, _progress, _cts.Token);
                                apiConnector.ProcessRuleMatching(docProcess, true, null);
                                break;
                            case AccountTypes.FileSystem:
                                var fsConnector = new FileSystemConnector(this, false, _progress, _cts.Token);
                                switch (account.StructureType)
                                {
                                    case StructureTypes.FolderSeparate:
                                        switch (account.TriggerType)
                                        {
                                            case TriggerTypes.MinTimeModified:
                                            case TriggerTypes.TriggerSimple:
                                            case TriggerTypes.FileCount:
                                            case TriggerTypes.Script:
                                                fsConnector.ProcessRuleMatching(docProcess, true, null);
                                                break;
                                            default:
                                                throw new Exception("Unhandled account trigger type: " + account.TriggerType.ToString());
                                        }
                                        break;
                                    case StructureTypes.FolderAsObject:
                                        switch (account.TriggerType)
                                        {
                                            case TriggerTypes.MinTimeModified:
                                            case TriggerTypes.TriggerSimple:
                                                fsConnector.ProcessRuleMatching(docProcess, true, null);
                                                break;
                                            default:
                                                throw new Exception("Unhandled account trigger type: " + account.TriggerType.ToString());
                                        }
                                        break;
                                }
                                break;
                            case AccountTypes.Pst:
                                throw new NotSupportedException();
                            case AccountTypes.Exchange:
                                var mailConnector = MailConnectorFactory.Create(account, this, false, _progress, _cts.Token);
                                mailConnector.ProcessRuleMatchingMail(docProcess, true);
                                break;
                            default:
                                throw new Exception("Unhandled account type: " + account.AccountType.ToString());
                        }
                    }
                    catch (OutOfVolumeException)
                    {
                        throw;
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess, false);
                    }
                }
            }
            catch (Exception ex)
            {
                AddErrMessage($"Error performing rule matching on batch {batch.ProcessId} at path {objPath}. Please remove and reprocess. Message: {ex.Message}", ex, docProcess, true);
                helper.LogReturnedBatchError(BaseSettings.DataBaseSettings, batch.ProcessId, "Batch cannot be loaded: " + ex.Message);

                if (docProcess == null)
                {
                    docProcess = new BaseDocumentProcess() { EntityProcess = new Process() { Id = batch.ProcessId, ProcessState = ProcessStates.Error, Priority = 5 } };
                    docProcess.SetDatabase(BaseSettings.DataBaseSettings);
                }

                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
            }
        }
    }

    /// <summary>
    /// Resumes processes held in the database for this service, one at a time, until none is left
    /// or cancellation is requested. Preferred accounts are searched first, then activated
    /// accounts. The process state decides between resuming, reprocessing, deleting, cancelling and
    /// suspending, and a failure marks only that process as an error. The processStates and
    /// activityStates arguments are not used here.
    /// </summary>
    private void ResumeInternalProcessing(ProcessStates[] processStates, ActivityStates[] activityStates, Services serviceSettings)
    {
        if (_cts.Token.IsCancellationRequested)
        {
            AddBlockMessage("Cancellation requested - suspending further processing", 0);
            return;
        }

        // The balancer is shared across calls and covers the database ids of both the activated
        // and the preferred accounts. Without dossier balancing, null is passed.
        var balancer = serviceSettings.IsBalanceDossiers
            ? (_dossierBalancer ??= new DossierProcessBalancer(serviceSettings.MappedActivatedAccountIds.Keys.Union(serviceSettings.MappedPreferredAccountIds.Keys), null))
            : null;

        while (true)
        {
            // A new helper for every process, bound to the current token.
            var helper = new ReportDataHandler(_pop, _progress, _cts.Token);

            if (_cts.Token.IsCancellationRequested)
            {
                AddBlockMessage("Cancellation requested - suspending further processing", 0);
                return;
            }

            AddBlockMessage("Checking preferred accounts", 0);
            // When both lists contain account 5, its work is found by the preferred search first;
            // the activated list is searched only when the preferred search returns nothing.
            var proc = helper.GetNextServiceProcess(BaseSettings.DataBaseSettings, serviceSettings.MappedPreferredAccountIds.Select(p => p.Key).ToList(), balancer);
            if (proc == null)
            {
                AddBlockMessage("Checking assigned accounts", 0);
                proc = helper.GetNextServiceProcess(BaseSettings.DataBaseSettings, serviceSettings.MappedActivatedAccountIds.Select(p => p.Key).ToList(), balancer);
                if (proc == null)
                {
                    AddMessage("No processes to resume", 0);
                    return;
                }
            }

            // Tells the recycle monitor that work started, without a start time.
            MarkProcessingStarted();

            // AccountId and WorkflowId are nullable on the process and become 0 here when missing.
            var procInfo = new ServiceProcessInfo()
            {
                ExternalProcessObjectPath = proc.ExternalProcessObjectPath,
                ProcessId = proc.Id,
                ActivityState = proc.ActivityState,
                ActivityType = proc.ActivityType,
                ProcessState = proc.ProcessState,
                NextActivityId = proc.NextActivityId,
                Priority = proc.Priority,
                AccountId = proc.AccountId ?? 0,
                WorkflowId = proc.WorkflowId ?? 0
            };

            BaseDocumentProcess docProcess = null;
            var objPath = procInfo.ExternalProcessObjectPath;

            // Zone-selection batches from the dossier manager that may skip validation take their
            // own path. Success or failure, the loop moves on to the next process.
            if (IsSkipValidationWhenValidZoneSelectionProcess(proc))
            {
                try
                {
                    HandleSkipValidationWhenValidZoneSelection(proc, serviceSettings, helper);
                    continue;
                }
                catch (Exception ex)
                {
                    AddErrMessage($"Error processing skip validation batch {procInfo.ProcessId} at path {objPath}. Message: {ex.Message}", ex, docProcess, true);
                    helper.LogReturnedBatchError(BaseSettings.DataBaseSettings, procInfo.ProcessId, "Batch cannot be loaded: " + ex.Message);
                    continue;
                }
            }

            try
            {
                // Unlisted states fall to the default branch and are not changed here.
                switch (procInfo.ProcessState)
                {
                    case ProcessStates.Validating:
                    case ProcessStates.WorkflowPending:
                    case ProcessStates.UnfinishedImport:
                    case ProcessStates.SendToErrorPending:
                    case ProcessStates.ResumePending:
                        // Only the log text differs between these states. Validating batches are
                        // processed external results, optionally suspended externally.
                        if (procInfo.ProcessState != ProcessStates.Validating)
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Resuming pending processId{(procInfo.ProcessState == ProcessStates.SendToErrorPending ? "(SendToError)" : "")}: {procInfo.ProcessId}", procInfo.ProcessId);
                        }
                        else if (procInfo.ActivityState == ActivityStates.SuspendedExternal)
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Resuming and external suspending externally processed processId: {procInfo.ProcessId}", procInfo.ProcessId);
                        }
                        else
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Resuming externally processed processId: {procInfo.ProcessId}", procInfo.ProcessId);
                        }

                        // Counts are merged with the larger value kept, as in
                        // ResumePendingRuleMatching.
                        docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);
                        docProcess.EntityProcess = proc;
                        docProcess.PageCount = Math.Max(docProcess.PageCount, docProcess.EntityProcess.PageCount);
                        docProcess.AnoPageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, docProcess.EntityProcess.PageLicenseCount);
                        docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;

                        // A batch without account settings gets its account through the
                        // activated-account map and its workflow through the database workflow id;
                        // either lookup throws if nothing matches. A batch with settings and a
                        // workflow id gets the workflow and execution container selected on its
                        // account.
                        var resumeAccount = docProcess.AccountSettings;
                        if (resumeAccount == null)
                        {
                            docProcess.AccountSettings = CoreSettings.AccountList.First(p => p.Id == serviceSettings.MappedActivatedAccountIds[procInfo.AccountId]);
                            docProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => ((Workflow)p).IdDb == procInfo.WorkflowId) as Workflow;
                        }
                        else if (docProcess.WorkflowId != Guid.Empty)
                        {
                            resumeAccount.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Id == docProcess.WorkflowId) as Workflow;
                            resumeAccount.SelectedExecutionContainer = resumeAccount.Rulesflow.Activities.FirstOrDefault(p => p.Id == docProcess.ExecutionContainerId) as ActivityContainer;
                        }

                        // A batch that routed into another workflow gets a copy of its own
                        // workflow extended with the included workflow's activities. Every
                        // document type of the stored workflow must exist by name in the included
                        // workflow, or the batch fails.
                        if (docProcess.IncludedWorkflowIds.Any())
                        {
                            var storedWorkflow = ObjectCopier.Clone<Workflow>(docProcess.SelectedWorkflow);
                            var includedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Id == docProcess.IncludedWorkflowIds.First()) as Workflow;
                            var includedDocTypes = includedWorkflow.DocumentTypesInFlow;
                            var storedDocTypes = storedWorkflow.DocumentTypesInFlow;

                            foreach (var type in storedDocTypes)
                            {
                                if (!includedDocTypes.Any(p => p.Name.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    throw new Exception("Missing document type in target flow: " + type.Name);
                                }
                            }

                            // The first independent activity of the included workflow marks where
                            // the included part starts.
                            var firstActivity = includedWorkflow.IndependantActivities.First() as ActivityContainerBase;

                            // Copies the first activity and every activity reachable from it,
                            // among the independent activities and those of type
                            // CompletionProcessed. A routing activity among them is rejected, so
                            // inclusion is only one level deep.
                            foreach (var activity in includedWorkflow.IndependantActivities.Union(includedWorkflow.Activities.Where(p => p.ActivityType == ActivityTypes.CompletionProcessed)))
                            {
                                if (activity.Id == firstActivity.Id || includedWorkflow.HasEndPointActivity(firstActivity, activity))
                                {
                                    if (activity.ActivityType == ActivityTypes.Routing)
                                    {
                                        throw new Exception("Only a single level of config inclusion is allowed. Included activities cannot contain another routing activity");
                                    }

                                    var newAct = ObjectCopier.Clone<ActivityContainerBase>(activity as ActivityContainerBase);
                                    // Document type ids are remapped by name to the batch's
                                    // current types. If the included type "Invoice" has id A and
                                    // the batch has "invoice" with id B, A becomes B. An id that
                                    // is not among the included types makes First throw, and a
                                    // name without a current match keeps its old id.
                                    for (int iType = 0; iType < newAct.AssignedDocumentTypeIds.Count; iType++)
                                    {
                                        var docTypeName = includedDocTypes.First(p => p.Id == newAct.AssignedDocumentTypeIds[iType])?.Name;
                                        var currentType = docProcess.CurrentDocumentTypes.FirstOrDefault(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
                                        if (currentType != null)
                                        {
                                            newAct.AssignedDocumentTypeIds[iType] = currentType.Id;
                                        }
                                    }

                                    storedWorkflow.Activities.Add(newAct);
                                }
                            }

                            // The combined workflow is kept separately; SelectedWorkflow itself is
                            // left as it was.
                            docProcess.StoredSelectedWorkflow = storedWorkflow;
                        }

                        docProcess.NextActivityId = procInfo.NextActivityId;

                        try
                        {
                            // Validating batches load their exported OCR results and then train.
                            // Validation activities train the validation trainer, classification
                            // and document review train the classifier, and zone selection trains
                            // nothing. Training errors, including an unknown activity type, are
                            // logged and do not stop the resume.
                            if (procInfo.ProcessState == ProcessStates.Validating)
                            {
                                foreach (var doc in docProcess.AllDocumentsAllLevels)
                                {
                                    LoadOcrResults(doc);
                                }

                                try
                                {
                                    switch (procInfo.ActivityType)
                                    {
                                        case ActivityTypes.Validation:
                                        case ActivityTypes.ModuleValidation:
                                            new ValidationTrainer(_progress).ExecuteValidationTraining(docProcess);
                                            break;
                                        case ActivityTypes.Classification:
                                        case ActivityTypes.ModuleDocReview:
                                            new ClassificationTrainer(_progress).ExecuteClassifierTraining(docProcess);
                                            break;
                                        case ActivityTypes.ZoneSelection:
                                        case ActivityTypes.ModuleZoneSelection:
                                            break;
                                        default:
                                            throw new Exception("Unhandled external activity type: " + procInfo.ActivityType.ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddErrMessage("Training failed: " + ex.Message, ex, (BaseDocumentProcess)null, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddErrMessage("Error loading external recognition results", ex, docProcess, false);
                            throw;
                        }

                        // As in rule matching, only .eml and .msg files are reloaded, and any
                        // other extension skips the batch.
                        if (!string.IsNullOrWhiteSpace(docProcess.CurrentMessagePath))
                        {
                            switch (Path.GetExtension(docProcess.CurrentMessagePath).ToLower())
                            {
                                case ".eml":
                                    docProcess.CurrentMessage = MailMessage.Load(docProcess.CurrentMessagePath, new EmlLoadOptions());
                                    break;
                                case ".msg":
                                    docProcess.CurrentMessage = MailMessage.Load(docProcess.CurrentMessagePath, new MsgLoadOptions());
                                    break;
                                default:
                                    continue;
                            }
                        }

                        // The flags depend on the state. The second argument is true only for
                        // Validating. The third is true for every state except Validating and
                        // UnfinishedImport. The fourth is true for SendToErrorPending. The fifth
                        // is true for an externally suspended activity, but only file system and
                        // API accounts pass it. A WorkflowPending batch passes false, true, false.
                        try
                        {
                            var processAccount = docProcess.AccountSettings;
                            switch (processAccount.AccountType)
                            {
                                case AccountTypes.FileSystem:
                                case AccountTypes.Api:
                                    var fsConnector = new FileSystemConnector(this, false, _progress, _cts.Token);
                                    fsConnector.ParseMessageThreaded(docProcess, procInfo.ProcessState == ProcessStates.Validating, procInfo.ProcessState != ProcessStates.Validating && procInfo.ProcessState != ProcessStates.UnfinishedImport, procInfo.ProcessState == ProcessStates.SendToErrorPending, procInfo.ActivityState == ActivityStates.SuspendedExternal, procInfo.ProcessState);
                                    break;
                                case AccountTypes.Pst:
                                    var pstConnector = new PstConnector(this, false, _progress, _cts.Token);
                                    pstConnector.ParseMessageThreaded(docProcess, procInfo.ProcessState == ProcessStates.Validating, procInfo.ProcessState != ProcessStates.Validating && procInfo.ProcessState != ProcessStates.UnfinishedImport, procInfo.ProcessState == ProcessStates.SendToErrorPending, false, procInfo.ProcessState);
                                    break;
                                case AccountTypes.Exchange:
                                    var mailConnector = MailConnectorFactory.Create(processAccount, this, false, _progress, _cts.Token);
                                    mailConnector.ParseMessageThreaded(docProcess, procInfo.ProcessState == ProcessStates.Validating, procInfo.ProcessState != ProcessStates.Validating && procInfo.ProcessState != ProcessStates.UnfinishedImport, procInfo.ProcessState == ProcessStates.SendToErrorPending, false, procInfo.ProcessState);
                                    break;
                                default:
                                    throw new Exception("Unhandled account type: " + processAccount.AccountType.ToString());
                            }
                        }
                        catch (OutOfVolumeException)
                        {
                            throw;
                        }
                        catch (InvalidLicenseException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess, false);
                        }
                        break;
                    // Reprocesses a batch. It is loaded from its process file, or rebuilt from the
                    // process fields when that fails. The source is then rolled back: file system
                    // batches are rolled back in place, and Exchange messages in a processing
                    // folder are moved back. Finally the monitor step is closed as completed, the
                    // process is recorded as Processed and the working folder is removed.
                    case ProcessStates.ReprocessPending:
                        try
                        {
                            try
                            {
                                _progress.Report(new ProgressMessage("Attempting reprocess of batch " + procInfo.ProcessId + " based on process file " + objPath, procInfo.ProcessId));
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);
                                // Each reprocess attempt gets a new preparation execution id.
                                docProcess.PreparationExecutionId = Guid.NewGuid();

                                docProcess.EntityProcess = proc;
                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }
                            catch (Exception)
                            {
                                // The rebuilt process has no documents; it carries only enough to
                                // find the account, the workflow, the mailbox and the message.
                                _progress.Report(new ProgressMessage("Reprocess of batch " + procInfo.ProcessId + " failed. Attempting reprocess based on config", procInfo.ProcessId));

                                var reprocessDocProcess = new BaseDocumentProcess();
                                reprocessDocProcess.EntityProcess = proc;
                                reprocessDocProcess.ProcessingMailFolder = procInfo.ProcessingMailFolder;
                                reprocessDocProcess.SrcMailFolder = procInfo.SourceMailFolder;
                                reprocessDocProcess.AccountSettings = CoreSettings.AccountList.FirstOrDefault(p => p.Name.Equals(procInfo.Account, StringComparison.OrdinalIgnoreCase));
                                reprocessDocProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Name.Equals(procInfo.Workflow, StringComparison.OrdinalIgnoreCase)) as Workflow;
                                reprocessDocProcess.CurrentMailAccountUser = new MailAccountUser()
                                {
                                    UserName = procInfo.AccountUserName,
                                    MailboxFilled = procInfo.AccountMailbox
                                };
                                reprocessDocProcess.Info = new ImportInfo()
                                {
                                    ObjectType = procInfo.ImportObjectType
                                };
                                reprocessDocProcess.UniqueUri = procInfo.UniqueUri;

                                docProcess = reprocessDocProcess;
                                // A missing account, or a named workflow that no longer exists,
                                // marks the activity as Error before the monitor step is opened.
                                if (docProcess.AccountSettings == null || (!string.IsNullOrWhiteSpace(procInfo.Workflow) && docProcess.SelectedWorkflow == null))
                                {
                                    proc.ActivityState = ActivityStates.Error;
                                }

                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }

                            if (docProcess?.AccountSettings != null)
                            {
                                // PST objects cannot be rolled back and fail here, and the inner
                                // catch records the error.
                                if (docProcess.Info.ObjectType == ImportObjectTypes.PstObject)
                                {
                                    throw new NotSupportedException("Invalid state");
                                }

                                var account = docProcess.AccountSettings;

                                if (account.AccountType == AccountTypes.FileSystem)
                                {
                                    // The rollback connector is built with no owner, no progress
                                    // sink and no cancellation token.
                                    var connector = new FileSystemConnector(null, false, null, CancellationToken.None);
                                    connector.RollBackProcess(docProcess, false);
                                }
                                else
                                {
                                    if (!string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder))
                                    {
                                        switch (account.AccountType)
                                        {
                                            case AccountTypes.Exchange:
                                                var connector = MailConnectorFactory.Create(account, null, false, null, CancellationToken.None);
                                                // The mailbox is found by exact user name and
                                                // mailbox; FindIndex returns -1 when none matches.
                                                var mailboxIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));

                                                connector.MoveMessageManualAction(docProcess, account, mailboxIndex, docProcess.UniqueUri, docProcess.ProcessingMailFolder, docProcess.SrcMailFolder, docProcess.ProcessId, true, true);
                                                break;
                                            case AccountTypes.Api:
                                            case AccountTypes.Pst:
                                                throw new NotSupportedException();
                                            default:
                                                break;
                                        }
                                    }
                                }

                                // The note reads "[Reprocessed by <service>] <note>", and Trim
                                // removes the trailing space when the external note is empty.
                                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Completed, Brateria.Enterprise.Common.ActivityStates.Completed,
                                    ("[Reprocessed by " + ActiveServiceSettings.DisplayName + "] " + procInfo.ExternalProcessNote).Trim(),
                                    false, ActivityTypes.ModuleMonitor);

                                helper.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Reprocessed by " + ActiveServiceSettings.DisplayName + "]", ProcessStates.Processed, false, null);

                                try
                                {
                                    docProcess.DeleteMsgFolder(false, false);
                                }
                                catch (Exception lex)
                                {
                                    // A leftover working folder is only logged; the reprocess
                                    // still counts as completed.
                                    AddErrMessage("Failed to remove working folder: " + lex.Message, lex, false, procInfo.ProcessId);
                                }
                            }
                            else
                            {
                                // Without account settings nothing can be rolled back, and the
                                // monitor step closes as Error with the batch path.
                                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    "batch cannot be loaded at " + objPath, false, ActivityTypes.ModuleMonitor);
                            }
                        }
                        catch (Exception ex)
                        {
                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess, false);
                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
                        }
                        break;
                    // Deletes a batch, loading it the same way as a reprocess. File system batches
                    // are deleted through the connector. Exchange messages are deleted from the
                    // processing folder when one is set, otherwise from the source folder. API and
                    // PST accounts are not supported.
                    case ProcessStates.DeletionPending:
                        try
                        {
                            try
                            {
                                _progress.Report(new ProgressMessage("Attempting deletion of batch " + procInfo.ProcessId + " based on process file " + objPath, procInfo.ProcessId));
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);

                                docProcess.EntityProcess = proc;
                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }
                            catch (Exception)
                            {
                                _progress.Report(new ProgressMessage("Deletion of batch " + procInfo.ProcessId + " failed. Attempting deletion based on config", procInfo.ProcessId));

                                var reprocessDocProcess = new BaseDocumentProcess();
                                reprocessDocProcess.EntityProcess = proc;
                                reprocessDocProcess.ProcessingMailFolder = procInfo.ProcessingMailFolder;
                                reprocessDocProcess.SrcMailFolder = procInfo.SourceMailFolder;
                                reprocessDocProcess.AccountSettings = CoreSettings.AccountList.FirstOrDefault(p => p.Name.Equals(procInfo.Account, StringComparison.OrdinalIgnoreCase));
                                reprocessDocProcess.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => p.Name.Equals(procInfo.Workflow, StringComparison.OrdinalIgnoreCase)) as Workflow;
                                reprocessDocProcess.CurrentMailAccountUser = new MailAccountUser()
                                {
                                    UserName = procInfo.AccountUserName,
                                    MailboxFilled = procInfo.AccountMailbox
                                };
                                reprocessDocProcess.Info = new ImportInfo()
                                {
                                    ObjectType = procInfo.ImportObjectType
                                };
                                reprocessDocProcess.UniqueUri = procInfo.UniqueUri;

                                docProcess = reprocessDocProcess;
                                if (docProcess.AccountSettings == null || (!string.IsNullOrWhiteSpace(procInfo.Workflow) && docProcess.SelectedWorkflow == null))
                                {
                                    proc.ActivityState = ActivityStates.Error;
                                }

                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }

                            if (docProcess?.AccountSettings != null)
                            {
                                var account = docProcess.AccountSettings;

                                if (docProcess.Info.ObjectType == ImportObjectTypes.PstObject)
                                {
                                    throw new NotSupportedException("Invalid state");
                                }

                                switch (account.AccountType)
                                {
                                    case AccountTypes.FileSystem:
                                        var fsConnector = new FileSystemConnector(this, false, _progress, _cts.Token);

                                        _progress.Report(new ProgressMessage("Deleting batch", docProcess.ProcessId));
                                        fsConnector.DeleteBatch(docProcess);
                                        break;
                                    case AccountTypes.Api:
                                        throw new NotSupportedException();
                                    case AccountTypes.Pst:
                                        throw new NotSupportedException();
                                    case AccountTypes.Exchange:
                                        var mailboxIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                                        var mailConnector = MailConnectorFactory.Create(account, this, false, _progress, _cts.Token);

                                        _progress.Report(new ProgressMessage("Deleting message", procInfo.ProcessId));
                                        mailConnector.DeleteMessageManualAction(docProcess, mailboxIndex, account, docProcess.UniqueUri, !string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder) ? docProcess.ProcessingMailFolder : docProcess.SrcMailFolder, procInfo.ProcessId);
                                        break;
                                    default:
                                        throw new Exception("Unhandled account type: " + account.AccountType);
                                }

                                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Completed, Brateria.Enterprise.Common.ActivityStates.Completed,
                                    ("[Deleted by " + ActiveServiceSettings.DisplayName + "] " + procInfo.ExternalProcessNote).Trim(),
                                    false, ActivityTypes.ModuleMonitor);

                                helper.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Deleted by " + ActiveServiceSettings.DisplayName + "]", ProcessStates.Processed, false, null);
                                try
                                {
                                    docProcess.DeleteMsgFolder(false, false);
                                }
                                catch (Exception lex)
                                {
                                    AddErrMessage("Failed to remove working folder: " + lex.Message, lex, false, procInfo.ProcessId);
                                }
                            }
                            else
                            {
                                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    "batch cannot be loaded at " + objPath, false, ActivityTypes.ModuleMonitor);
                            }
                        }
                        catch (Exception ex)
                        {
                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess, false);
                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
                        }
                        break;
                    // Closes a batch that was cancelled externally. The process file path is
                    // checked and may be replaced, the batch is loaded and its account and
                    // workflow are restored, its working folder is removed, the monitor step is
                    // closed as completed, and the process is recorded as UserCancelledExternal.
                    case ProcessStates.ExternalCancellationPending:
                        BaseDocumentProcess cancelCleanupDocProcess = null;
                        try
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Cancelling externally processed processId: {procInfo.ProcessId}", procInfo.ProcessId);

                            try
                            {
                                // A missing process file can be replaced by "<processId>.json" or
                                // by the newest JSON file in the same folder.
                                objPath = VerifyExternalObjectPath(objPath, procInfo.ProcessId);
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);

                                docProcess.EntityProcess = proc;
                                docProcess.SetDatabase(BaseSettings.DataBaseSettings);
                                LoadServiceProcessSettings(docProcess, proc, serviceSettings);

                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }
                            catch (Exception preEx)
                            {
                                AddErrMessage($"Cancellation batch {procInfo.ProcessId} cannot be loaded at path {objPath}. Finalizing cancellation without batch. Message: {preEx.Message}", preEx, false, procInfo.ProcessId);
                                // A batch that cannot be loaded is still closed as UserCancelledExternal
                                // through a fallback process. The break leaves the switch, so no
                                // working folder is removed and no end step is logged for it.
                                cancelCleanupDocProcess = CreateFallbackServiceProcess(proc, serviceSettings);
                                helper.LogProcessStats(null, cancelCleanupDocProcess, procInfo.ProcessId, BaseSettings.DataBaseSettings, "[Cancelled externally by " + ActiveServiceSettings.DisplayName + "] Batch could not be loaded: " + preEx.Message, ProcessStates.UserCancelledExternal, false, null);
                                break;
                            }

                            try
                            {
                                docProcess.DeleteMsgFolder(false, false);
                            }
                            catch (Exception lex)
                            {
                                AddErrMessage("Failed to remove working folder: " + lex.Message, lex, false, procInfo.ProcessId);
                            }

                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Completed, Brateria.Enterprise.Common.ActivityStates.Completed,
                                ("[Cancelled externally by " + ActiveServiceSettings.DisplayName + "] " + procInfo.ExternalProcessNote).Trim(),
                                false, ActivityTypes.ModuleMonitor);

                            helper.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Cancelled externally by " + ActiveServiceSettings.DisplayName + "]", ProcessStates.UserCancelledExternal, false, null);
                        }
                        catch (Exception ex)
                        {
                            // Uses whichever process object exists, and builds a fallback only as
                            // a last resort, so the end step always has a process to log against.
                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess ?? cancelCleanupDocProcess, false);
                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess ?? cancelCleanupDocProcess ?? CreateFallbackServiceProcess(proc, serviceSettings), Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
                        }
                        break;
                    // Closes a batch that was suspended externally. The batch is loaded, the
                    // dossier manager anonymization service runs with the first non-default export
                    // profile and the Suspended state, and the working folder is removed. The
                    // monitor step is then closed. If loading fails, a bare process with the
                    // activity marked Error is logged instead.
                    case ProcessStates.ExternalSuspendedPending:
                        BaseDocumentProcess suspendCleanupDocProcess = null;
                        try
                        {
                            AddBlockMessage($"[{Dns.GetHostName()}] Suspending externally processed processId: {procInfo.ProcessId}", procInfo.ProcessId);

                            try
                            {
                                docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);

                                docProcess.EntityProcess = proc;
                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, docProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }
                            catch (Exception)
                            {
                                suspendCleanupDocProcess = new BaseDocumentProcess();
                                suspendCleanupDocProcess.EntityProcess = proc;
                                proc.ActivityState = ActivityStates.Error;

                                helper.LogStartProcessStep(null, BaseSettings.DataBaseSettings, suspendCleanupDocProcess, new ActivityContainer() { Name = "Monitor", ActivityType = ActivityTypes.ModuleMonitor }, ActiveServiceSettings.DisplayName);
                            }

                            var connector = new Brateria.Enterprise.Activities.DossierManager.Services.DocumentAnonymizedService(_progress, docProcess.ProcessId, CancellationToken.None);
                            connector.Execute(docProcess, ProfilesCollection.ExportDossierManagerSettingsProfiles.FirstOrDefault(p => !p.IsDefault), ActivityStates.Suspended);

                            try
                            {
                                docProcess.DeleteMsgFolder(false, false);
                            }
                            catch (Exception lex)
                            {
                                AddErrMessage("Failed to remove working folder: " + lex.Message, lex, false, procInfo.ProcessId);
                            }

                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Enterprise.Common.ActivityStates.Completed, Enterprise.Common.ActivityStates.Completed,
                                ("[Suspended externally by " + ActiveServiceSettings.DisplayName + "] " + procInfo.ExternalProcessNote).Trim(),
                                false, ActivityTypes.ModuleMonitor);

                            // Suspended batches are left in UserSuspendedExternal.
                            helper.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseSettings.DataBaseSettings, "[Suspended externally by " + ActiveServiceSettings.DisplayName + "]", ProcessStates.UserSuspendedExternal, false, null);
                        }
                        catch (Exception ex)
                        {
                            AddErrMessage("ERROR: " + ex.Message + " : " + ex.StackTrace, ex, docProcess ?? suspendCleanupDocProcess, false);
                            helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess ?? suspendCleanupDocProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                AddErrMessage($"Error processing batch {procInfo.ProcessId} at path {objPath}. Please remove and reprocess. Message: {ex.Message}", ex, docProcess, true);
                helper.LogReturnedBatchError(BaseSettings.DataBaseSettings, procInfo.ProcessId, "Batch cannot be loaded: " + ex.Message);

                if (docProcess == null)
                {
                    docProcess = new BaseDocumentProcess() { EntityProcess = new Process() { Id = procInfo.ProcessId, ProcessState = ProcessStates.Error, Priority = 5 } };
                    docProcess.SetDatabase(BaseSettings.DataBaseSettings);
                }

                helper.LogEndProcessStep(null, BaseSettings.DataBaseSettings, docProcess, Brateria.Enterprise.Common.ActivityStates.Error, Brateria.Enterprise.Common.ActivityStates.Error,
                                    ex.Message, false, ActivityTypes.ModuleMonitor);
            }
        }
    }

    /// <summary>
    /// True only when all five conditions hold: skip-when-valid is set, the process belongs to the
    /// dossier manager, its external activity is not finished, it is Validating, and the activity
    /// is a zone selection.
    /// </summary>
    private bool IsSkipValidationWhenValidZoneSelectionProcess(Enterprise.Common.Structures.Process proc)
    {
        return proc.SkipValidationWhenValid &&
            proc.IsDossierManagerProcess &&
            !proc.IsExternalActivityFinished &&
            proc.ProcessState == ProcessStates.Validating &&
            (proc.ActivityType == ActivityTypes.ZoneSelection || proc.ActivityType == ActivityTypes.ModuleZoneSelection);
    }

    /// <summary>
    /// Completes or saves a zone-selection batch without a user. It expects exactly one attachment
    /// and updates it from the reprocess metadata. The rewritten batch is stored as batch.json in
    /// the API import folder. The process is then marked completed when the document is valid, or
    /// suspended when it is not, and the dossier manager is told the new state.
    /// </summary>
    private void HandleSkipValidationWhenValidZoneSelection(Enterprise.Common.Structures.Process proc, Services serviceSettings, ReportDataHandler handler)
    {
        AddBlockMessage($"[{Dns.GetHostName()}] Checking skip validation processId: {proc.Id}", proc.Id);

        var objPath = VerifyExternalObjectPath(proc.ExternalProcessObjectPath, proc.Id);
        var docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(objPath);
        docProcess.EntityProcess = proc;
        docProcess.SetDatabase(BaseSettings.DataBaseSettings);
        LoadServiceProcessSettings(docProcess, proc, serviceSettings);

        // Zero attachments and more than one are rejected with separate messages.
        if (!docProcess.Attachments.Any())
        {
            throw new Exception("Batch contains no attachment");
        }
        if (docProcess.Attachments.Count > 1)
        {
            throw new Exception("Skipping ZoneSelection is only supported for a single DossierManager reprocess document");
        }

        // Metadata comes from the process's ExtraProperties JSON, merged with the process's
        // dossier fields.
        var metadata = LoadDossierManagerReprocessMetadata(proc);
        var doc = DossierManagerReprocessMapper.UpdateAttachment(docProcess.Attachments[0], metadata);
        if (docProcess.Info?.Children != null)
        {
            docProcess.Info.Children.Clear();
            docProcess.Info.Children.Add(doc);
        }

        // The service name is added to the validation users only once, and only when the service
        // has a display name.
        if (!string.IsNullOrWhiteSpace(ActiveServiceSettings?.DisplayName) && !docProcess.ValidationUsers.Contains(ActiveServiceSettings.DisplayName))
        {
            docProcess.ValidationUsers.Add(ActiveServiceSettings.DisplayName);
        }

        var activity = GetZoneSelectionActivity(docProcess, proc);
        // Read before the batch is rewritten; this decides between the completed and the suspended
        // path below.
        var autoCompleted = doc.IsExternalProcessValid;
        docProcess.IsExternalActivityPassed = true;

        ApplySkippedZoneSelectionDocProcessUpdate(docProcess, metadata, doc, proc.Id);
        var batchObjectPath = GetSkippedZoneSelectionBatchObjectPath(docProcess);
        // Written before the database update, so the path given to the database refers to a file
        // that already exists.
        StoreSkippedZoneSelectionBatch(batchObjectPath, docProcess);

        if (autoCompleted)
        {
            handler.MarkSkippedZoneSelectionCompleted(BaseSettings.DataBaseSettings, docProcess, activity.Id, activity.Name, batchObjectPath, "[Skipped ZoneSelection by service]");
            UpdateDossierManagerState(docProcess, doc, ActivityStates.Completed, null);
        }
        else
        {
            handler.MarkSkippedZoneSelectionSuspended(BaseSettings.DataBaseSettings, docProcess, activity.Id, activity.Name, batchObjectPath, "[Saved by service after skipped ZoneSelection validation failed]");
            UpdateDossierManagerState(docProcess, doc, ActivityStates.Suspended, null);
        }
    }

    /// <summary>
    /// Applies the metadata, copies the PDF into the working folder, and leaves the updated
    /// document as the only attachment and the only child. The process id is also stored in
    /// ProcessIdTemp.
    /// </summary>
    private void ApplySkippedZoneSelectionDocProcessUpdate(BaseDocumentProcess docProcess, DossierManagerReprocessMetadata metadata, WorkflowDocument doc, Int32 processId)
    {
        // The mapper gets a separate source process rooted under the temp folder, built from this
        // batch's version, times, account and workflow ids.
        DossierManagerReprocessMapper.UpdateDocProcess(docProcess, metadata, CreateSkippedZoneSelectionSourceDocProcess(docProcess), processId);
        CopySkippedZoneSelectionPdfToWorkingFolder(docProcess, doc);
        docProcess.Attachments.Clear();
        docProcess.Attachments.Add(doc);
        if (docProcess.Info?.Children != null)
        {
            docProcess.Info.Children.Clear();
            docProcess.Info.Children.Add(doc);
        }
        docProcess.ProcessIdTemp = processId;
    }

    /// <summary>
    /// Copies the first medium's PDF into the attachment working folder and points all three file
    /// name fields at the copy, so C:\in\a.pdf becomes &lt;working folder&gt;\a.pdf. Each missing
    /// piece throws with its own message. An existing copy is overwritten, and no copy is made when
    /// source and target are the same path, ignoring case.
    /// </summary>
    private static void CopySkippedZoneSelectionPdfToWorkingFolder(BaseDocumentProcess docProcess, WorkflowDocument doc)
    {
        if (doc.Media.Count == 0)
        {
            throw new Exception("Batch attachment contains no media");
        }

        var medium = doc.Media[0];
        var sourceFileName = medium.FileName;
        if (string.IsNullOrWhiteSpace(sourceFileName))
        {
            throw new Exception("Batch attachment contains no PDF file path");
        }
        if (!File.Exists(sourceFileName))
        {
            throw new FileNotFoundException($"PDF file '{sourceFileName}' does not exist", sourceFileName);
        }
        if (string.IsNullOrWhiteSpace(docProcess.AttachmentWorkingFolder))
        {
            throw new Exception("Attachment working folder is not configured");
        }

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(docProcess.AttachmentWorkingFolder);
        var targetFileName = Path.Combine(docProcess.AttachmentWorkingFolder, Path.GetFileName(sourceFileName));
        if (!sourceFileName.Equals(targetFileName, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(sourceFileName, targetFileName, true);
        }

        medium.FileName = targetFileName;
        medium.FileNameUnmodified = targetFileName;
        medium.FileNameUnredacted = targetFileName;
    }

    /// <summary>
    /// The temp folder is required; the source process works under "&lt;temp&gt;\API".
    /// </summary>
    private BaseDocumentProcess CreateSkippedZoneSelectionSourceDocProcess(BaseDocumentProcess docProcess)
    {
        var tempRoot = BaseSettings?.FolderSettings?.TempFolder;
        if (string.IsNullOrWhiteSpace(tempRoot))
        {
            throw new Exception("Project working folder is not configured");
        }

        return new BaseDocumentProcess()
        {
            RootWorkingFolder = Path.Combine(tempRoot, "API"),
            Version = docProcess.Version,
            StartDownloadTime = docProcess.StartDownloadTime,
            StartProcessTime = docProcess.StartProcessTime,
            AccountSettingsId = docProcess.AccountSettingsId,
            WorkflowId = docProcess.WorkflowId
        };
    }

    /// <summary>
    /// Reads the reprocess metadata from ExtraProperties, ignoring case in property names and
    /// accepting numbers written as strings, so "12" reads as 12. A JSON null throws. Values
    /// already in the metadata take precedence for the parent id. The two flags are combined with
    /// OR, so a true from either side stays true. SkipValidationWhenValid is always taken from the
    /// process.
    /// </summary>
    private DossierManagerReprocessMetadata LoadDossierManagerReprocessMetadata(Enterprise.Common.Structures.Process proc)
    {
        if (string.IsNullOrWhiteSpace(proc.ExtraProperties))
        {
            throw new Exception("Missing DossierManager reprocess metadata");
        }

        var options = new JsonSerializerOptions()
        {
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true
        };
        var metadata = JsonSerializer.Deserialize<DossierManagerReprocessMetadata>(proc.ExtraProperties, options)
            ?? throw new Exception("Invalid DossierManager reprocess metadata");
        metadata.DossierDocumentParentId ??= proc.DossierDocumentParentId;
        metadata.IsExcluded |= proc.DossierDocumentIsExcluded;
        metadata.IsParent |= proc.DossierDocumentIsParent;
        metadata.SkipValidationWhenValid = proc.SkipValidationWhenValid;
        return metadata;
    }

    /// <summary>
    /// Restores the account and workflow for a loaded batch. A batch without account settings gets
    /// them through the activated-account map and the database workflow id; AccountId.Value throws
    /// when the process has none. A batch with settings only gets its workflow and execution
    /// container reselected when it carries a workflow id.
    /// </summary>
    private void LoadServiceProcessSettings(BaseDocumentProcess obj, Enterprise.Common.Structures.Process proc, Services serviceSettings)
    {
        var accountSettings = obj.AccountSettings;
        if (accountSettings == null)
        {
            obj.AccountSettings = CoreSettings.AccountList.First(p => p.Id == serviceSettings.MappedActivatedAccountIds[proc.AccountId.Value]);
            obj.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => ((Workflow)p).IdDb == proc.WorkflowId) as Workflow;
            return;
        }

        if (obj.WorkflowId != Guid.Empty)
        {
            accountSettings.SelectedWorkflow = ProfilesCollection.WorkflowProfiles.First(p => p.Id == obj.WorkflowId) as Workflow;
            accountSettings.SelectedExecutionContainer = accountSettings.Rulesflow.Activities.FirstOrDefault(p => p.Id == obj.ExecutionContainerId) as ActivityContainer;
        }
    }

    /// <summary>
    /// Finds the batch's workflow from its selection, or else from its database workflow id. The
    /// zone-selection activity is then taken in this order: the process's next activity, the
    /// batch's current activity, then any zone-selection activity in the workflow. If none exists,
    /// it throws.
    /// </summary>
    private IActivityContainer GetZoneSelectionActivity(BaseDocumentProcess obj, Enterprise.Common.Structures.Process proc)
    {
        var workflow = obj.SelectedWorkflow
            ?? ProfilesCollection.WorkflowProfiles.FirstOrDefault(p => ((Workflow)p).IdDb == proc.WorkflowId) as Workflow
            ?? throw new Exception($"Workflow with database ID {proc.WorkflowId} cannot be found");

        return workflow.Activities.FirstOrDefault(p => p.Id == proc.NextActivityId && (p.ActivityType == ActivityTypes.ZoneSelection || p.ActivityType == ActivityTypes.ModuleZoneSelection))
            ?? workflow.Activities.FirstOrDefault(p => p.Id == obj.CurrentActivityId && (p.ActivityType == ActivityTypes.ZoneSelection || p.ActivityType == ActivityTypes.ModuleZoneSelection))
            ?? workflow.Activities.FirstOrDefault(p => p.ActivityType == ActivityTypes.ZoneSelection || p.ActivityType == ActivityTypes.ModuleZoneSelection)
            ?? throw new Exception("ZoneSelection activity cannot be found in workflow");
    }

    /// <summary>
    /// Builds a process object for a batch whose file cannot be loaded, linked to the database row
    /// and its id. Account and workflow are restored when possible.
    /// </summary>
    private BaseDocumentProcess CreateFallbackServiceProcess(Enterprise.Common.Structures.Process proc, Services serviceSettings)
    {
        var docProcess = new BaseDocumentProcess()
        {
            EntityProcess = proc,
            ProcessIdTemp = proc.Id
        };
        docProcess.SetDatabase(BaseSettings.DataBaseSettings);

        try
        {
            LoadServiceProcessSettings(docProcess, proc, serviceSettings);
        }
        catch
        {
            // Fallback settings are best-effort. The caller still closes the service process without DMS state update.
        }

        return docProcess;
    }

    /// <summary>
    /// Returns objectPath when the file exists. Otherwise its folder must exist, and
    /// "&lt;processId&gt;.json" in that folder is tried first, then the most recently written JSON
    /// file. For a missing D:\b\42\batch.json with id 42, D:\b\42\42.json is used when present. If
    /// neither is found, it throws.
    /// </summary>
    private string VerifyExternalObjectPath(string objectPath, int? processId = null)
    {
        if (File.Exists(objectPath))
        {
            return objectPath;
        }

        var directoryPath = Path.GetDirectoryName(objectPath);
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException($"Object path directory '{directoryPath}' does not exist.");
        }

        if (processId.HasValue)
        {
            var processFilePath = Path.Combine(directoryPath, $"{processId.Value}.json");
            if (File.Exists(processFilePath))
            {
                AddMessage("Object path not found, using process JSON file: " + processFilePath, 0);
                return processFilePath;
            }
        }

        var jsonFiles = Directory.GetFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly)
            .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTime).ToArray();

        if (!jsonFiles.Any())
        {
            throw new FileNotFoundException($"Object path '{objectPath}' does not exist and no alternative JSON files found in directory.");
        }

        var alternativePath = jsonFiles.First();
        AddMessage("Object path not found, using most recent JSON file: " + alternativePath, 0);

        return alternativePath;
    }

    /// <summary>
    /// The skipped batch is always stored as batch.json in the API import folder, which must be
    /// set.
    /// </summary>
    private static string GetSkippedZoneSelectionBatchObjectPath(BaseDocumentProcess obj)
    {
        if (string.IsNullOrWhiteSpace(obj.ApiImportFolder))
        {
            throw new Exception("API import folder is not configured");
        }

        return Path.Combine(obj.ApiImportFolder, "batch.json");
    }

    /// <summary>
    /// Serializes into "&lt;target&gt;.temp" with EntityProcess cleared, restoring the field even
    /// if serialization fails. An existing target is then moved to "&lt;target&gt;.bck", replacing
    /// any older backup, and the temp file takes its place. A failed serialization leaves the
    /// target untouched.
    /// </summary>
    private static void StoreSkippedZoneSelectionBatch(string targetObjectPath, BaseDocumentProcess obj)
    {
        var tempFilePath = targetObjectPath + ".temp";
        var originalEntityProcess = obj.EntityProcess;
        var directoryPath = Path.GetDirectoryName(targetObjectPath);
        if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        try
        {
            obj.EntityProcess = null;
            Crypto.SerializeDocProcess(tempFilePath, obj);
        }
        finally
        {
            obj.EntityProcess = originalEntityProcess;
        }

        if (File.Exists(targetObjectPath))
        {
            var bckFilename = targetObjectPath + ".bck";
            if (File.Exists(bckFilename))
            {
                File.Delete(bckFilename);
            }

            File.Move(targetObjectPath, bckFilename);
        }

        File.Move(tempFilePath, targetObjectPath);
    }

    /// <summary>
    /// Sends a document's new state to the dossier manager, using the first non-default
    /// authentication profile. Batches without an external process id are skipped. Any failure is
    /// reported as an error message instead of being thrown.
    /// </summary>
    private void UpdateDossierManagerState(BaseDocumentProcess docProcess, WorkflowDocument doc, ActivityStates state, string systemNote)
    {
        try
        {
            if (!string.IsNullOrEmpty(docProcess.ProcessIdExternal))
            {
                // update result in dms
                var connector = new UpdateDocumentStateService(_progress, docProcess.ProcessId, CancellationToken.None);
                var authProfile = ProfilesCollection.DossierManagerAuthenticationProfiles.FirstOrDefault(p => !p.IsDefault) as Brateria.Enterprise.Activities.DossierManager.Settings.AuthenticationSettings;
                connector.Execute(
                    doc.DocumentIdExternal.Value,
                    authProfile.HostName,
                    authProfile.PassWord,
                    state,
                    doc.UserFileName,
                    doc.Note,
                    doc.DocumentTags,
                    systemNote,
                    null
                    );
            }
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("Error updating dossier manager state: " + ex.Message, ex, (IDocumentProcess)docProcess, false));
        }
    }

    /// <summary>
    /// Convert external recognition results to engine formatted recognition results
    /// </summary>
    private void LoadOcrResults(WorkflowDocument doc)
    {
        foreach (var item in doc.Media.Where(p => (p.OcrResults == null || !p.OcrResults.Any()) && !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
        {
            item.OcrResults = Crypto.DeserializeOcrResults(item.OcrResultsExportFile);
        }
    }

    /// <summary>
    /// Loads the license and checks volume before any work. No available document volume throws
    /// OutOfVolumeException unless IncrementDocVolumeCounter succeeds. When warnings are enabled,
    /// yearly and one-time volumes and the advanced engine percentage can each trigger a warning
    /// mail. Out-of-volume, invalid-license and restart exceptions propagate, and every other
    /// failure is logged and swallowed.
    /// </summary>
    private void ValidateLicense()
    {
        try
        {
            AddMessage("Validating license", 0);

            _baseSettings.LicenseSettings.LoadLicense();

            // check remaining counters
            if (LicenseSettings.License.DocTotalVolumeAvailable <= 0 && !BaseSettings.LicenseSettings.IncrementDocVolumeCounter())
            {
                throw new OutOfVolumeException();
            }

            if (_baseSettings.LicenseSettings.SendEmailOnRemainingVolumePercentage)
            {
                double percentage = 0;
                if (LicenseSettings.License.DocTotalVolumeYearly > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage > 0)
                {
                    // Remaining yearly share as a percentage: 1500 available of 10000 gives 15.
                    percentage = LicenseSettings.License.DocTotalVolumeAvailableYearly * 100.0 / LicenseSettings.License.DocTotalVolumeYearly;
                    try
                    {
                        // Both conditions must hold. With a 20% threshold and a yearly total of
                        // 10000, the limit is 2000. 1500 yearly plus 400 one-time (1900) sends a
                        // mail, but 1500 plus 1000 one-time (2500) does not, because one-time
                        // volume still covers the gap.
                        if (percentage <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage && (BaseSettings.LicenseSettings.WarningRemainingVolumePercentage / 100.0) * LicenseSettings.License.DocTotalVolumeYearly >= LicenseSettings.License.DocTotalVolumeAvailableYearly + LicenseSettings.License.DocTotalVolumeAvailableOneTime)
                        {
                            AddMessage("Document license count below minimum percentage (" + ((int)percentage).ToString() + "%). Sending warning mail.", 0);
                            SendLicenseWarningMail(LicenseSettings.License);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddMessage("Error checking remaining document license volume warning: " + ex.Message, 0);
                    }
                }

                if (LicenseSettings.License.ProcessTotalVolumeYearly > 0 && !LicenseSettings.License.ProcessUnlimited && BaseSettings.LicenseSettings.WarningRemainingVolumePercentage > 0)
                {
                    // The same percentage check for processes: 300 available of 1000 gives 30.
                    percentage = LicenseSettings.License.ProcessTotalVolumeAvailableYearly * 100.0 / LicenseSettings.License.ProcessTotalVolumeYearly;
                    try
                    {
                        if (percentage <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage && (BaseSettings.LicenseSettings.WarningRemainingVolumePercentage / 100.0) * LicenseSettings.License.ProcessTotalVolumeYearly >= LicenseSettings.License.ProcessTotalVolumeAvailableYearly + LicenseSettings.License.ProcessTotalVolumeAvailableOneTime)
                        {
                            AddMessage("Process license count below minimum percentage (" + ((int)percentage).ToString() + "%). Sending warning mail.", 0);
                            SendLicenseWarningMail(LicenseSettings.License);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddMessage("Error checking remaining process license volume warning: " + ex.Message, 0);
                    }
                }

                // One-time volumes use an absolute threshold. A warning level of 100 with 80 units
                // left sends a mail, while 0 units left sends nothing, because the available
                // amount must be above zero.
                if (LicenseSettings.License.DocTotalVolumeOneTime > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.DocWarningRemainingVolumeOneTime > 0 && LicenseSettings.License.DocTotalVolumeAvailableOneTime > 0 && LicenseSettings.License.DocTotalVolumeAvailableOneTime <= BaseSettings.LicenseSettings.DocWarningRemainingVolumeOneTime)
                {
                    AddMessage("Document Onetime license count below minimum amount (" + LicenseSettings.License.DocTotalVolumeAvailableOneTime.ToString() + "). Sending warning mail.", 0);
                    SendLicenseWarningMail(LicenseSettings.License);
                }
                if (LicenseSettings.License.ProcessTotalVolumeOneTime > 0 && !LicenseSettings.License.DocUnlimited && BaseSettings.LicenseSettings.ProcessWarningRemainingVolumeOneTime > 0 && LicenseSettings.License.ProcessTotalVolumeAvailableOneTime > 0 && LicenseSettings.License.ProcessTotalVolumeAvailableOneTime <= BaseSettings.LicenseSettings.ProcessWarningRemainingVolumeOneTime)
                {
                    AddMessage("Process Onetime license count below minimum amount (" + LicenseSettings.License.ProcessTotalVolumeAvailableOneTime.ToString() + "). Sending warning mail.", 0);
                    SendLicenseWarningMail(LicenseSettings.License);
                }
            }

            // advanced license validation
            try
            {
                // The advanced engine percentage is checked only when warnings are enabled and the
                // engine folder exists.
                if (BaseSettings.LicenseSettings.SendEmailOnRemainingVolumePercentage && !string.IsNullOrWhiteSpace(BaseSettings.AbbyyFolder) && Directory.Exists(BaseSettings.AbbyyFolder))
                {
                    double advancedPercentage = 0;
                    advancedPercentage = Brateria.Enterprise.Activities.Recognition.Engines.AbbyyEngine.GetLicensePercRemaining();
                    if (advancedPercentage <= BaseSettings.LicenseSettings.WarningRemainingVolumePercentage)
                    {
                        AddMessage("Advanced license count below minimum percentage (" + ((int)advancedPercentage).ToString() + "%). Sending warning mail.", 0);
                        SendLicenseWarningMail(LicenseSettings.License);
                    }
                }

                AddMessage("License successfully validated", 0);
            }
            catch (Exception ex)
            {
                AddErrMessage("Error checking Advanced recognition license: " + ex.Message, ex, (BaseDocumentProcess)null, false);
                // Rethrown to the outer catch, which logs it and does not stop the poll.
                throw;
            }
        }
        catch (OutOfVolumeException)
        {
            throw;
        }
        catch (InvalidLicenseException)
        {
            throw;
        }
        catch (RestartRequiredException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AddErrMessage("Error validating license: " + ex.Message + " : " + ex.StackTrace, ex, (BaseDocumentProcess)null, false);
        }
    }

    /// <summary>
    /// Collects the leaf results with Error weight from a validation tree. A result with children
    /// is never included itself. For a root error with a warning leaf and an error leaf, only the
    /// error leaf is returned.
    /// </summary>
    private List<ValidateResult> GetBottomMessages(ValidateResult res)
    {
        var msgs = new List<ValidateResult>();
        if (!res.Results.Any() && res.Weight == ValidateResult.Weights.Error)
        {
            msgs.Add(res);
        }
        foreach (var child in res.Results)
        {
            msgs.AddRange(GetBottomMessages(child));
        }
        return msgs;
    }

    /// <summary>
    /// Settings of this service as read from the database on the first poll. It is null until then,
    /// which the general error handler allows for.
    /// </summary>
    public Services ActiveServiceSettings
    {
        get;
        set;
    }

    /// <summary>
    /// Perform account validation
    /// </summary>
    private bool ValidateAccount(BaseAccountSettings account)
    {
        var results = account.Validate(new List<Guid>());

        var leafResults = new List<ValidateResult>();

        foreach (var res in results)
        {
            leafResults.AddRange(GetBottomMessages(res));
        }

        // check for errors 
        if (leafResults.Count > 0)
        {
            AddErrMessage($"Account '{account.Name}' is not valid:", new Exception(), null, false);
            var sRet = "";

            // Leaves have no children, so each is printed at one tab of indentation.
            PrintValidateResults(leafResults, 0);

            AddErrMessage("\tThis account contains errors and will not be processed", new Exception("This account contains errors and will not be processed<br /><br />" + sRet), null, true);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Validate configuration before beginning processing
    /// </summary>
    private ValidationResult ValidateConfiguration()
    {
        UnprocessableWorkflowIds.Clear();
        var results = _baseSettings.Validate(_cts.Token).Where(p => p.Weight == ValidateResult.Weights.Error).ToList();

        // check for errors 
        if (results.Any())
        {
            // Checked with StartsWith here, while the database errors below are selected with
            // Contains.
            if (results.Any(p => !p.ErrString.StartsWith("Error loading database preview")))
            {
                AddErrMessage("Configuration is not valid", new Exception(), null, false);
                var sRet = "";

                PrintValidateResults(results, 0);

                AddErrMessage("\tThis configuration contains errors and will not be processed. Service will attempt to restart itself!", new Exception("This configuration contains errors and will not be processed. Service will attempt to restart itself (Attempt)!<br /><br />" + sRet), null, false);

                return ValidationResult.ErrorRestartRequired;
            }
            else
            {
                AddErrMessage("Configuration is not valid", new Exception(), null, false);

                PrintValidateResults(results, 0);

                var dbErrors = results.Where(p => p.ErrString.Contains("Error loading database preview"));
                // find problematic activities
                foreach (var err in dbErrors)
                {
                    AddErrMessage($"Error {err.ObjectTypeString} '{err.ObjectName}': {err.ErrString}", new Exception(), null, false);

                    // mark sub profile as problematic
                    switch (err.ObjectType)
                    {
                        // A failing locator marks every workflow that contains an extraction
                        // profile with a field using that locator.
                        case ValidateResult.ObjectTypes.Locator:
                            foreach (ExtractionSettings profile in ProfilesCollection.ExtractionSettingsProfiles)
                            {
                                if (profile.ExtractionFields.Any(p => p.LocatorId == err.ObjectId))
                                {
                                    ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasComponentId(profile.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                }
                            }
                            break;
                        case ValidateResult.ObjectTypes.ValidationRule:
                            foreach (ValidationSettings profile in ProfilesCollection.ValidationSettingsProfiles)
                            {
                                // Multi profiles are checked through their mapped sub-profiles,
                                // with both the batch and the document validation fields compared
                                // against each of the two rule ids. The profile's own fields are
                                // then skipped.
                                if (profile.ProfileType == ValidationProfileTypes.Multi)
                                {
                                    foreach (var mappedProfile in profile.ProfileMappings)
                                    {
                                        if (mappedProfile.Profile != null)
                                        {
                                            if (mappedProfile.Profile.BatchValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                            {
                                                ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasComponentId(profile.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                            }
                                            if (mappedProfile.Profile.DocumentValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                            {
                                                ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasComponentId(profile.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                            }
                                        }
                                    }

                                    continue;
                                }

                                if (profile.BatchValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                {
                                    ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasComponentId(profile.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                }
                                if (profile.DocumentValFields.Any(p => p.ValidationRuleId == err.ObjectId || p.ValidationRuleId2 == err.ObjectId))
                                {
                                    ProfilesCollection.WorkflowProfiles.Where(p => ((Workflow)p).HasComponentId(profile.Id)).ToList().ForEach(r => UnprocessableWorkflowIds.Add(r.Id));
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    // Duplicates are removed after each error, so a workflow hit by several errors
                    // appears once.
                    UnprocessableWorkflowIds = UnprocessableWorkflowIds.Distinct().ToList();
                }
            }
        }

        return ValidationResult.Ok;
    }

    /// <summary>
    /// Logs each result and its children, with depth shown as tabs. Top-level results get one tab
    /// and their children two.
    /// </summary>
    private void PrintValidateResults(List<ValidateResult> res, int lvl)
    {
        lvl++;
        foreach (var result in res)
        {
            AddErrMessage(string.Format(new string('\t', lvl) + "{0}", result.ErrString), new Exception(), null, false);
            PrintValidateResults(result.Results, lvl);
        }
    }

    /// <summary>
    /// Builds the license report as a PDF file in the archive folder, as a mail, or both. Manual
    /// runs are always allowed. Automatic runs are skipped when a report was already sent in the
    /// current UTC month. They are allowed only for the service named in LicenseReportService, and
    /// then record the send time. With neither an archive path nor a recipient, nothing happens.
    /// </summary>
    public void GenerateLicenseReport(ReportDataHandler mrdh, bool isManual, CoreSettings baseSettings, DateTime period, License lic)
    {
        var isAllowed = isManual;

        // get the license settings
        var ls = baseSettings.LicenseSettings;

        if (string.IsNullOrWhiteSpace(ls.LicenseReportArchivePath) && string.IsNullOrWhiteSpace(ls.LicenseReportMailTo))
        {
            return;
        }

        // every day, but only do it once a month
        if (!isManual)
        {
            // Year and month are compared in UTC, so only one automatic report is sent per
            // calendar month.
            if (lic.LastLicenseReportSent.Year == DateTime.UtcNow.Year)
            {
                if (lic.LastLicenseReportSent.Month == DateTime.UtcNow.Month)
                {
                    return;
                }
            }

            // The service must match exactly in the form "<host>[<service index>]", for example
            // "SRV01[1]", so only one service sends the report.
            isAllowed = ls.LicenseReportService.Equals($"{ActiveServiceSettings.HostName}[{ActiveServiceSettings.ServiceIndex}]");
        }

        // The non-short-circuit & evaluates both sides; the result is the same as with &&.
        if ((!string.IsNullOrWhiteSpace(ls.LicenseReportArchivePath) || !(string.IsNullOrWhiteSpace(ls.LicenseReportMailTo))) & isAllowed)
        {
            AddBlockMessage("Executing license report generation", 0);

            // The license list holds the recognition engine's licenses plus one recurring entry
            // for the document license with its yearly counts.
            var licInfos = Brateria.Enterprise.Activities.Recognition.Engines.AbbyyEngine.GetAbbyyLicenseInfos();
            licInfos.Add(new LicenseInfo() { LicenseId = lic.Id.ToString(), LicenseType = LicenseInfo.Types.Brateria, CntRemaining = lic.DocTotalVolumeAvailableYearly, CntTotal = lic.DocTotalVolumeYearly, RenewalType = LicenseInfo.RenewalTypes.Recurring });
            // The year is passed as 0 when no recipient is configured; the month is always passed.
            var accountSummaries = mrdh.UpdateLicenseInfo(baseSettings.DataBaseSettings, licInfos, !string.IsNullOrWhiteSpace(ls.LicenseReportMailTo) ? period.Year : 0, period.Month);

            LicenseReport licRpt = new LicenseReport() { ClientId = lic.EndUserId, ClientName = lic.EndUserName, LicenseId = lic.Id.ToString(), CreationDate = DateTime.UtcNow, PeriodYear = period.Year, PeriodMonth = period.Month, Licenses = licInfos, Accounts = accountSummaries };

            // The JSON form of the report is attached to the mail later.
            var licRptJson = Newtonsoft.Json.JsonConvert.SerializeObject(licRpt, Newtonsoft.Json.Formatting.Indented);

            if (!string.IsNullOrWhiteSpace(ls.LicenseReportArchivePath))
            {
                // intialize engine
                var rpteng = new ReportProcessor();
                var devinf = new Hashtable();

                // The archive PDF is rendered from Reports\LicenseReport.trdp beside the executing
                // assembly.
                UriReportSource rptsrc = new UriReportSource() { Uri = Path.Combine(GetAssemblyDirectory(), "Reports", "LicenseReport.trdp") };

                ReportPackager rpteg = new ReportPackager();

                Telerik.Reporting.Report rptdoc = null;

                using (FileStream sourceStream = File.OpenRead(rptsrc.Uri))
                {
                    rptdoc = (Telerik.Reporting.Report)rpteg.UnpackageDocument(sourceStream);
                }
                //set connection string in various parts of the document

                Reporting_SetConnectionString(rptdoc, baseSettings.DataBaseSettings.ConnectionString);

                var instRptSrc = new InstanceReportSource()
                {
                    ReportDocument = rptdoc
                };
                instRptSrc.Parameters.AddRange(rptsrc.Parameters);
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("CustomerName", lic.EndUserName));
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("PeriodYear", period.Year));
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("PeriodMonth", period.Month));

                var res = rpteng.RenderReport("PDF", instRptSrc, devinf);

                // Named "<end user>_<period as yyyyMM>.pdf". Any existing file with that name is
                // deleted and replaced.
                var reportFile = Path.Combine(ls.LicenseReportArchivePath, $"{lic.EndUserName}_{period:yyyyMM}.pdf");
                if (File.Exists(reportFile))
                {
                    File.Delete(reportFile);
                }
                using (FileStream resStream = new FileStream(reportFile, FileMode.Create))
                {
                    resStream.Write(res.DocumentBytes, 0, res.DocumentBytes.Length);
                }
            }

            if (!String.IsNullOrWhiteSpace(ls.LicenseReportMailTo))
            {
                // intialize engine
                Telerik.Reporting.Processing.ReportProcessor rpteng = new ReportProcessor();
                Hashtable devinf = new Hashtable();

                // The mailed PDF comes from a different template, LicReport.rep, in the assembly
                // folder.
                UriReportSource rptsrc = new UriReportSource() { Uri = System.IO.Path.Combine(GetAssemblyDirectory(), "LicReport.rep") };
                AddMessage("Report : " + System.IO.Path.Combine(GetAssemblyDirectory(), "LicReport.rep"), 0);
                ReportPackager rpteg = new ReportPackager();

                Telerik.Reporting.Report rptdoc = null;

                using (FileStream sourceStream = File.OpenRead(rptsrc.Uri))
                {
                    rptdoc = (Telerik.Reporting.Report)rpteg.UnpackageDocument(sourceStream);
                }
                //set connection string in various parts of the document

                int nofCon = Reporting_SetConnectionString(rptdoc, baseSettings.DataBaseSettings.ConnectionString);
                AddMessage("CustomerName: " + lic.EndUserName, 0);
                AddMessage("PeriodYear: " + period.Year.ToString(), 0);
                AddMessage("PeriodMonth: " + period.Month.ToString(), 0);
                AddMessage("Number of connections set: " + nofCon.ToString(), 0);

                Reporting_SetConnectionString(rptdoc, baseSettings.DataBaseSettings.ConnectionString);

                var instRptSrc = new InstanceReportSource()
                {
                    ReportDocument = rptdoc
                };
                instRptSrc.Parameters.AddRange(rptsrc.Parameters);
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("CustomerName", lic.EndUserName));
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("PeriodYear", period.Year));
                instRptSrc.Parameters.Add(new Telerik.Reporting.Parameter("PeriodMonth", period.Month));

                var res = rpteng.RenderReport("PDF", instRptSrc, devinf);

                // Only the attachment name is built here; no file is written for the mailed
                // report.
                var reportFile = $"{lic.EndUserName}_{period:yyyyMM}.pdf";

                using (MemoryStream stream = new MemoryStream())
                {
                    stream.Write(res.DocumentBytes, 0, res.DocumentBytes.Length);

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Aspose.Email.MailAddress.MailAddress(string, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    SendLicenseReportMail(lic.Id, ls.LicenseReportMailTo, stream, reportFile, licRptJson, ls.ActivatedLicenseFile);
#pragma warning restore CA1416 //
                }
            }

            if (!isManual)
            {
                // The send time is set in memory and then persisted, so the next automatic run
                // this month returns early.
                lic.LastLicenseReportSent = DateTime.UtcNow;
                ls.SetLastLicenseReportSent();
            }
        }
    }

    /// <summary>
    /// Walks the report item tree recursively and sets the given connection string on every SQL
    /// data source. This covers the report's own source, report parameter lookup sources and the
    /// sources of data items. An item with no child items returns before anything is set, including
    /// a report's own data source.
    /// </summary>
    public int Reporting_SetConnectionString(Telerik.Reporting.ReportItemBase reportItemBase, string connectionString)
    {
        var sets = 0;
        if (reportItemBase.Items.Count < 1)
            return sets;

        var report = reportItemBase as Telerik.Reporting.Report;
        if (report != null)
        {
            if (report.DataSource is Telerik.Reporting.SqlDataSource sqlDataSource)
            {
                sqlDataSource.ConnectionString = connectionString;
            }
            foreach (var rp in report.ReportParameters)
            {
                if (rp.AvailableValues.DataSource is Telerik.Reporting.SqlDataSource sqlLookupDataSource)
                {
                    sqlLookupDataSource.ConnectionString = connectionString;
                }
            }
        }


        foreach (var ri in reportItemBase.Items)
        {
            sets += Reporting_SetConnectionString(ri, connectionString);
            var data = ri as Telerik.Reporting.DataItem;
            if (data != null)
            {
                if (data.DataSource is Telerik.Reporting.SqlDataSource sqlDataSource)
                {
                    sqlDataSource.ConnectionString = connectionString;
                }
            }
        }

        return sets;
    }

    /// <summary>
    /// Call archvie purge routine
    /// </summary>
    private void PurgeArchives(ReportDataHandler mrdh)
    {
        if (BaseSettings.ArchivePurgeSettings.PurgeServerId != Guid.Empty)
        {
            if (BaseSettings.ArchivePurgeSettings.PurgeServerId == LicenseSettings.ServerId)
            {
                AddBlockMessage("Execute purging", 0);

                var rslt = mrdh.PurgeArchives(_baseSettings.DataBaseSettings, (int)Brateria.Enterprise.Common.ActivityTypes.Import, _baseSettings.ArchivePurgeSettings);

                if (rslt == null)
                {
                    AddMessage("Nothing to purge", 0);
                }
                else
                {
                    AddMessage("Purge result: " + (rslt.PurgeSuccess ? "Success" : "Failed"), 0);
                    AddMessage("Purge note: " + rslt.PurgeNote, 0);
                    AddMessage("Files purged: " + rslt.FilesPurged, 0);
                    AddMessage("Records purged: " + rslt.RecordsPurged, 0);
                }
            }
        }
    }

    /// <summary>
    /// Perform log cleanup
    /// </summary>
    private void CleanupLogging()
    {
        int days;

        //get log removal 
        switch (BaseSettings.LoggingSettings.LogRemovalType)
        {
            case LoggingSettings.LogRemovalTypes.Never:
                return;
            case LoggingSettings.LogRemovalTypes.OneDay:
                days = 1;
                break;
            case LoggingSettings.LogRemovalTypes.OneWeek:
                days = 7;
                break;
            case LoggingSettings.LogRemovalTypes.TwoWeeks:
                days = 14;
                break;
            case LoggingSettings.LogRemovalTypes.OneMonth:
                days = 30;
                break;
            case LoggingSettings.LogRemovalTypes.TwoMonths:
                days = 60;
                break;
            case LoggingSettings.LogRemovalTypes.ThreeMonths:
                days = 90;
                break;
            case LoggingSettings.LogRemovalTypes.SixMonths:
                days = 180;
                break;
            case LoggingSettings.LogRemovalTypes.OneYear:
                days = 360;
                break;
            default:
                throw new Exception("Unhandled log removal type: " + BaseSettings.LoggingSettings.LogRemovalType.ToString());
        }

        AddMessage("Performing logging cleanup", 0);

        var reader = new DirectoryInfo(_baseSettings.LoggingSettings.LogFolder);
        var files = reader.GetFiles("Brateria_*", SearchOption.AllDirectories);
        foreach (var fi in files)
        {
            DateTime fileXYZDate;
            // The date is read from the 8 characters that end 4 characters before the end of the
            // name, so "Brateria_yyyyMMdd.log" yields its yyyyMMdd part. Names that do not parse
            // are kept, and a name shorter than 12 characters makes Substring throw.
            if (DateTime.TryParseExact(fi.Name.Substring(fi.Name.Length - 12, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fileXYZDate))
            {
                // Compared with local time. With 7 days, a file dated 10 days ago is removed and
                // one dated 3 days ago is kept.
                if (fileXYZDate <= DateTime.Now.Subtract(new TimeSpan(days, 0, 0, 0)))
                {
                    if (fi.Directory.GetFileSystemInfos().Length == 1)
                    {
                        fi.Directory.Delete(true);
                    }
                    else
                    {
                        fi.Delete();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update the logging filename
    /// </summary>
    private void UpdateCurrentLogFileName()
    {
        try
        {
            _baseSettings.LoggingSettings.CurrentLogFileName = DateTime.Now.ToString();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            var error = "Could not prepare log directory: " + ex.Message;
            System.Diagnostics.Trace.TraceWarning(error);
            _synch?.Report(new ProgressMessage(error, 0, ProgressTypes.Error));
        }
    }

    /// <summary>
    /// Log message to log file
    /// </summary>
    public void LogMessageToFile(string msg, string logFile)
    {
        if (_baseSettings.LoggingSettings.Enabled)
        {
            lock (_thisLock)
            {
                var attempts = 0;
                while (File.Exists(logFile + ".lck"))
                {
                    if (attempts < 5)
                    {
                        attempts++;
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        File.Delete(logFile + ".lck");
                    }
                }

                StreamWriter sw = null;

                try
                {
                    sw = File.AppendText(logFile);
                    sw.WriteLine(msg);
                }
                catch (Exception)
                {
                    // log cannot be written - ignore
                }
                finally
                {
                    try
                    {
                        sw.Close();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
    }

    /// <summary>
    /// Update the service UI about progress
    /// </summary>
    private void UpdateProgress(ProgressMessage data)
    {
        switch (data.Type)
        {
            case ProgressTypes.Normal:
                AddMessage(data.Text, data.processId);
                break;
            case ProgressTypes.Obsolete:
                if (BaseSettings.LoggingSettings.ProgressType == ProgressTypes.Obsolete)
                    AddMessage("\t\t" + data.Text, data.processId);
                break;
            case ProgressTypes.Block:
                AddBlockMessage(data.Text, data.processId);
                break;
            case ProgressTypes.Error:
                if (data.DocProcess != null || data.IsSendMail == true)
                {
                    AddErrMessage(data.Text, data.Exception, data.DocProcess as BaseDocumentProcess, data.IsSendMail);
                }
                else
                {
                    AddErrMessage(data.Text, data.Exception, false, data.processId);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Add a message to the service UI and log
    /// </summary>
    public void AddMessage(string strMessage, int processId)
    {
        if (BaseSettings != null)
        {
            LogMessageToFile(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " : " + (processId == 0 ? "" : ("[PID=" + processId + "] ")) + strMessage, _baseSettings.LoggingSettings.CurrentLogFileName);
        }
        _synch?.Report(new ProgressMessage(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " : " + (processId == 0 ? "" : ("[PID=" + processId + "] ")) + strMessage));
    }

    /// <summary>
    /// Add a message 
    /// </summary>
    public void AddBlockMessage(string strMessage, int processId)
    {
        if (BaseSettings != null)
        {
            LogMessageToFile(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " : " + (processId == 0 ? "" : ("[PID=" + processId + "] ")) + "-----------------" + strMessage + "-----------------", _baseSettings.LoggingSettings.CurrentLogFileName);
        }
        _synch?.Report(new ProgressMessage(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " : " + (processId == 0 ? "" : ("[PID=" + processId + "] ")) + "-----------------" + strMessage + "-----------------"));
    }

    /// <summary>
    /// Add an error message to the service UI and log
    /// </summary>
    public void AddErrMessage(string strMessage, Exception e, BaseDocumentProcess docProcess, bool bSendMail)
    {
         docProcess?.AddException(new ProcessException(new ActivityContainer() { ActivityType = ActivityTypes.Import }, e));

        if (bSendMail)
        {
            SendGlobalErrorMailOther(e, docProcess, null);
        }

        var prefix = docProcess?.EntityProcess != null && docProcess.EntityProcess.Id != 0 ? "[PID=" + docProcess.EntityProcess.Id + "] " : "";

        if (string.IsNullOrEmpty(prefix))
            prefix = docProcess != null && docProcess.ProcessId != 0 ? "[PID=" + docProcess.ProcessId + "] " : "";

        LogMessageToFile("Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " ---> " + prefix + strMessage + " <---" + ExceptionLogFormatter.ToLogBlock(e), _baseSettings.LoggingSettings.CurrentLogFileName);
        _synch?.Report(new ProgressMessage("Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " ---> " + strMessage + " <---"));

        var details = ExceptionLogFormatter.ToLogString(e);
        if (!string.IsNullOrWhiteSpace(details))
        {
            _synch?.Report(new ProgressMessage("Exception details: " + details));
        }
    }

    /// <summary>
    /// Add an error message to the service UI and log
    /// </summary>
    public void AddErrMessage(string strMessage, Exception e, bool bSendMail, int processId)
    {
        var prefix = processId == 0 ? "" : ("[PID=" + processId + "] ");
        LogMessageToFile("Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " ---> " + prefix + strMessage + " <---" + ExceptionLogFormatter.ToLogBlock(e), _baseSettings.LoggingSettings.CurrentLogFileName);
        _synch?.Report(new ProgressMessage("Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + " ---> " + strMessage + " <---"));

        var details = ExceptionLogFormatter.ToLogString(e);
        if (!string.IsNullOrWhiteSpace(details))
        {
            _synch?.Report(new ProgressMessage("Exception details: " + details));
        }
    }

    private string GenerateLinkedResources(Aspose.Email.MailMessage msg, string bodyHeader)
    {
        var str = "<img src=\".*?\"";

        foreach (Match item in System.Text.RegularExpressions.Regex.Matches(bodyHeader, str))
        {
            var filePath = item.Value.Replace("<img src=", "").Replace("'", "").Replace("\"", "").ToLower();
            if (item.Value.ToLower().Contains("http://") == false)
            {
                if (File.Exists(filePath) == false)
                {
                    throw new NotificationFailedException("Embedded image '" + filePath + "' does not exist");
                }

                var mediaType = "";

                switch (Path.GetExtension(filePath))
                {
                    case ".jpg":
                        mediaType = "image/jpeg";
                        break;
                    case ".jpeg":
                        mediaType = "image/jpeg";
                        break;
                    case ".png":
                        mediaType = "image/png";
                        break;
                    case ".bmp":
                        mediaType = "image/bmp";
                        break;
                    case ".gif":
                        mediaType = "image/gif";
                        break;
                    case ".tif":
                        mediaType = "image/tiff";
                        break;
                    case ".tiff":
                        mediaType = "image/tiff";
                        break;
                    case ".wmf":
                        mediaType = "image/x-wmf";
                        break;
                    default:
                        throw new NotificationFailedException("Unknown embedded image type: " + filePath);
                }

                var resourceImage = new LinkedResource(filePath, mediaType);
                resourceImage.ContentId = Path.GetFileNameWithoutExtension(filePath);
                bodyHeader = bodyHeader.Replace(item.Value, "<img src=cid:" + resourceImage.ContentId);
                msg.LinkedResources.Add(resourceImage);
            }
        }

        return bodyHeader;
    }

    /// <summary>
    /// Sends a fixed test message to sTo through the given outgoing settings, reporting each step.
    /// Any failure is reported and then rethrown so the caller sees it.
    /// </summary>
    public void SendTestMail(Brateria.Enterprise.Activities.MailNotification.Settings.OutgoingMailSettings settings, string sTo, CancellationToken ct, IProgress<object> progress)
    {

        try
        {
            progress.Report("Sending test mail to " + sTo);

            progress.Report("Sending message...");

            string bodyHeader = "<b>Test email was sent successfully</b>";

            var message = new Aspose.Email.MailMessage()
            {
                From = settings.From,
                To = sTo,
                Subject = "Brateria Test Email"
            };

            bodyHeader = GenerateLinkedResources(message, bodyHeader);

            // The body counts as HTML when it contains "html", "</" or "/>". The test body
            // "<b>…</b>" contains "</", so it is sent as HTML.
            if (bodyHeader.Contains("html") || bodyHeader.Contains("</") || bodyHeader.Contains("/>"))
            {
                message.HtmlBody = bodyHeader;
            }
            else
            {
                message.Body = bodyHeader;
            }

            Brateria.Enterprise.Activities.MailNotification.OutgoingMailSender.Send(settings, message, ct, progress.Report, true);

            progress.Report("Testmail was send successfully!");
        }
        catch (Exception ex)
        {
            progress.Report("ERROR: failed to send test email to '" + sTo + "' ... " + ex.Message);

            throw;
        }
    }

    /// <summary>
    /// Throttles error mails before sending them. Entries older than ErrorNotificationInterval
    /// seconds are removed first, and an interval of 0 always sends. With a unique id, one mail per
    /// object is sent per interval, whatever the message. Without one, one mail per account and
    /// message is sent. With an interval of 600, the same account error again within ten minutes
    /// only logs "already send".
    /// </summary>
    public void SendGlobalErrorMailOther(Exception e, BaseDocumentProcess docProcess, BaseAccountSettings account)
    {
        int processId = 0;
        if (docProcess != null)
        {
            processId = docProcess.EntityProcess.Id;
        }

        // refresh only intervals
        this._notificationTrackingList.RemoveAll(p => (DateTime.Now - p.LastSend).TotalSeconds > CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval);

        if (docProcess?.Info?.UniqueId != null)
        {
            if (CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval == 0 || !this._notificationTrackingList.Any(p => p.ObjectMainId.Equals(docProcess.Info.UniqueId)))
            {
                if (docProcess.Info != null && e.Message != null)
                {
                    this._notificationTrackingList.Add(new NotificationTracking() { ObjectMainId = docProcess.Info.UniqueId, LastSend = DateTime.Now, Message = e.Message });
                }

                SendGlobalErrorMailOther(e, docProcess, account, CoreSettings.MainErrorHandlingSettings.BodyInitialError);
            }
            else
            {
                AddMessage("Error notification was already send", processId);
            }
        }
        else if (CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval == 0 || !this._notificationTrackingList.Any(p => p.ObjectMainId.Equals(account?.Id.ToString()) && p.Message.Equals(e.Message)))
        {
            if (account != null && e != null)
            {
                this._notificationTrackingList.Add(new NotificationTracking() { ObjectMainId = account.Id.ToString(), LastSend = DateTime.Now, Message = e.Message });
            }

            SendGlobalErrorMailOther(e, docProcess, account, CoreSettings.MainErrorHandlingSettings.BodyInitialError);
        }
        else
        {
            AddMessage("Error notification was already send", processId);
        }
    }

    /// <summary>
    /// Placeholder process with id 0, used to fill the error mail template when no batch is
    /// involved.
    /// </summary>
    private BaseDocumentProcess CreateErrorDocProcess()
    {
        return new BaseDocumentProcess(0, this.BaseSettings.DataBaseSettings);
    }

    /// <summary>
    /// Send email to the administrator
    /// </summary>
    public void SendLicenseReportMail(Guid licenseId, string to, Stream stream, string fileName, string licReportJson, string licenseFilePath)
    {
        var sets = CoreSettings.MainErrorHandlingSettings;

        try
        {
            AddBlockMessage("Sending License report to " + to, 0);

            var message = new Aspose.Email.MailMessage()
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Aspose.Email.MailAddress.MailAddress(string, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                From = new Aspose.Email.MailAddress(sets.OutgoingMailSettingsError.From)
#pragma warning restore CA1416 //
            };

            foreach (var toEmail in to.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Aspose.Email.MailAddress.MailAddress(string, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                message.To.Add(new Aspose.Email.MailAddress(toEmail));
#pragma warning restore CA1416 //
            }

            message.Subject = "License report for license: " + licenseId.ToString();

            string bodyHeader = "";

            // Create plain text view
            AlternateView plainView = AlternateView.CreateAlternateViewFromString(bodyHeader, null, "text/plain");

            // Create HTML view
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(bodyHeader, null, "text/html");

            // Add alternative views
            message.AlternateViews.Add(htmlView);
            message.AlternateViews.Add(plainView);

            var attachments = new List<Attachment>();

            var attachment = new Aspose.Email.Attachment(stream, fileName, "application/pdf");

            attachments.Add(attachment);
            message.AddAttachment(attachment);

            var lrJsonReportFile = new Aspose.Email.Attachment(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(licReportJson)), "LicenseReport.json", "text/plain");

            attachments.Add(lrJsonReportFile);
            message.AddAttachment(lrJsonReportFile);

            var ceLicenseJson = new Aspose.Email.Attachment(new MemoryStream(File.ReadAllBytes(licenseFilePath)), Path.GetFileName(licenseFilePath), "text/plain");

            attachments.Add(ceLicenseJson);
            message.AddAttachment(ceLicenseJson);

            Brateria.Enterprise.Activities.MailNotification.OutgoingMailSender.Send(sets.OutgoingMailSettingsError, message,
                this._cts?.Token ?? CancellationToken.None, message => AddMessage(message, 0), false);

            if (attachments != null)
            {
                foreach (var item in attachments)
                {
                    item.Dispose();
                }
            }

            AddBlockMessage("Email sent successfully", 0);

        }
        catch (Exception ex)
        {
            AddErrMessage("ERROR: failed to license report email to '" + to + "' ... " + ex.Message + " : " + ex.StackTrace, ex, (BaseDocumentProcess)null, false);
        }
    }

    /// <summary>
    /// Sends an error mail built from a body template when SendAlertMailOnInitialError is set.
    /// Without a process, a placeholder carrying the exception and the account is used. The subject
    /// depends on the template and the exception type. The body is filled by FieldPopulator and has
    /// its images embedded. Failures are reported, never thrown.
    /// </summary>
    public void SendGlobalErrorMailOther(Exception e, BaseDocumentProcess docProcess, BaseAccountSettings account, string bodyFileContent)
    {
        // Lookup the message body
        var sets = CoreSettings.MainErrorHandlingSettings;
        if (docProcess == null)
        {
            docProcess = CreateErrorDocProcess();
            docProcess.AddException(new ProcessException(new ActivityContainer() { ActivityType = ActivityTypes.Import }, e));

            if (account != null)
            {
                docProcess.AccountSettings = account;
            }
        }
        try
        {
            int processId = 0;
            if (docProcess != null)
            {
                processId = docProcess.EntityProcess.Id;
            }
            if (sets.SendAlertMailOnInitialError)
            {

                _progress.Report(new ProgressMessage("Sending error mail to " + sets.OutgoingMailErrorTo, processId));

                // A template containing "corruptedimport", in any case, gets the
                // unfinished-imports subject. Other templates name the account, or leave the name
                // empty when there is none.
                string subject = (System.Text.RegularExpressions.Regex.IsMatch(bodyFileContent.ToLower(), "corruptedimport")) ? "Error: Unfinished imports found" : "Error processing account '" + (account != null ? account.Name : "") + "'";

                if (e is Brateria.Enterprise.Common.Exceptions.StopApplicationException)
                {
                    subject = $"Error processing '{Global.LoadedPlugin}' service. Service was stopped!";
                }
                var bodyHeader = _pop.ConvertText(bodyFileContent, docProcess);

                // generate message
                var message = new Aspose.Email.MailMessage()
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Aspose.Email.MailAddress.MailAddress(string, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    From = sets.OutgoingMailSettingsError.From,
#pragma warning restore CA1416 //
                    To = sets.OutgoingMailErrorTo,
                    Subject = subject
                };

                bodyHeader = GenerateLinkedResources(message, bodyHeader);

                if (bodyHeader.Contains("html") || bodyHeader.Contains("</") || bodyHeader.Contains("/>"))
                {
                    message.HtmlBody = bodyHeader;
                }
                else
                {
                    message.Body = bodyHeader;
                }

                Brateria.Enterprise.Activities.MailNotification.OutgoingMailSender.Send(sets.OutgoingMailSettingsError, message,
                this._cts?.Token ?? CancellationToken.None, (msg) => { _progress.Report(new ProgressMessage(msg, processId)); }, false);
            }
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("ERROR: failed to error mail to '" + sets.OutgoingMailErrorTo + "' ... " + ex.Message + " : " + ex.StackTrace, ex, (IDocumentProcess)docProcess, false));

        }
    }

    /// <summary>
    /// Send email to the administrator
    /// </summary>
    public void SendLicenseWarningMail(License license)
    {
        if (license.LastLicenseWarningSent > DateTime.Now.AddDays(-2))
        {
            _progress.Report(new ProgressMessage("License warning mail was already sent"));
            return;
        }

        var sets = BaseSettings.LicenseSettings;

        var oSets = CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsError;

        try
        {
            var subject = "Brateria license warning";

            string bodyHeader;
            // The percentage is remaining times 100 divided by the total: 2500 of 10000 gives
            // "25%". A total of 0 gives "<not licensed>".
            bodyHeader = sets.LicenseWarning.Replace("{CEDocLicensePerc}", (license.DocTotalVolumeYearly > 0 ? ((license.DocTotalVolumeAvailableYearly * 100 / license.DocTotalVolumeYearly).ToString() + "%") : "<not licensed>"));
            // The "###,###,###" format groups digits with the current UI culture's separator, so
            // 1234567 gives "1,234,567" under an English culture. With this format an amount of 0
            // gives an empty string.
            bodyHeader = bodyHeader.Replace("{CEDocLicenseOneTime}", (license.DocTotalVolumeOneTime > 0 ? license.DocTotalVolumeAvailableOneTime.ToString("###,###,###", CultureInfo.CurrentUICulture) : "<not licensed>"));
            bodyHeader = bodyHeader.Replace("{CEProcessLicensePerc}", (license.ProcessTotalVolumeYearly > 0 ? ((license.ProcessTotalVolumeAvailableYearly * 100 / license.ProcessTotalVolumeYearly).ToString() + "%") : "<not licensed>"));
            bodyHeader = bodyHeader.Replace("{CEProcessLicenseOneTime}", (license.ProcessTotalVolumeOneTime > 0 ? license.ProcessTotalVolumeAvailableOneTime.ToString("###,###,###", CultureInfo.CurrentUICulture) : "<not licensed>"));

            try
            {
                if (!string.IsNullOrWhiteSpace(BaseSettings.AbbyyFolder) && Directory.Exists(BaseSettings.AbbyyFolder))
                {
                    double percentage = 0;
                    percentage = Brateria.Enterprise.Activities.Recognition.Engines.AbbyyEngine.GetLicensePercRemaining();
                    bodyHeader = bodyHeader.Replace("{CEAdvancedLicensePerc}", (percentage.ToString() + "%"));
                }
                else
                {
                    bodyHeader = bodyHeader.Replace("{CEAdvancedLicensePerc}", "<not licensed>");
                }
            }
            catch (Exception)
            {
                // A failing engine query still sends the mail, with a placeholder text in place of
                // the percentage.
                bodyHeader = bodyHeader.Replace("{CEAdvancedLicensePerc}", "<volume check failed>");
            }

            var message = new Aspose.Email.MailMessage()
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Aspose.Email.MailAddress.MailAddress(string, string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                From = oSets.From,
#pragma warning restore CA1416 //
                To = sets.OutgoingMailWarningTo,
                Subject = subject
            };

            if (bodyHeader.Contains("html") || bodyHeader.Contains("</") || bodyHeader.Contains("/>"))
            {
                message.HtmlBody = bodyHeader;
            }
            else
            {
                message.Body = bodyHeader;
            }

            Brateria.Enterprise.Activities.MailNotification.OutgoingMailSender.Send(oSets, message,
                this._cts?.Token ?? CancellationToken.None, (msg) => { _progress.Report(new ProgressMessage(msg, 0)); }, false);
            sets.SetLastLicenseWarningSent();
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage("ERROR: failed to license warning mail to '" + sets.OutgoingMailWarningTo + "' ... " + ex.Message + " : " + ex.StackTrace, ex, (IDocumentProcess)null, false));
        }
    }

    /// <summary>
    /// Result of ValidateConfiguration. PollingLoop maps every value except Ok to an exception that
    /// decides whether to retry, restart or stop.
    /// </summary>
    public enum ValidationResult
    {
        Ok = 0,
        ErrorStopService = 1,
        ErrorIgnorePolling = 2,
        ErrorRestartRequired = 3,
    }
}
