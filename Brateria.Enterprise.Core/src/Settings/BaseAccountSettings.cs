/*
 * Holds the configuration of one import account and writes it to and reads it back from XML. The
 * account can be a mail source (Exchange or PST) or a file-import source (file system, API,
 * cleanup or selector). The account type decides most derived behaviour. Setting AccountType
 * pushes the derived Application into the rule flow, and Application picks which group of XML
 * elements LoadFromXml reads. Setting TriggerType swaps in a new Trigger object. The mail-folder
 * helpers walk the rule flow's workflows and completion settings to collect or alias-rewrite
 * folder paths. For copy and paste, StoreItems must run before GetChildComponents is enumerated
 * and UnStoreItems clears that state again.
 */
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Triggers;
using static Brateria.Enterprise.Common.FileSanitizer;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings;

/// <summary>
/// Base settings
/// </summary>
[Serializable]
public class BaseAccountSettings : IAccount, IGuidIdentified, IValidate, IMigrate, IApiImportFieldsContainer, ISettingsObject, IItemsCopyPaste
{
  /// <summary>
  /// Explicitly chosen workflow. When it is null, SelectedWorkflow falls back to the workflow held
  /// by SelectedExecutionContainer.
  /// </summary>
  private Workflow _selectedWorkflow;
  /// <summary>
  /// Guid.Empty here means no profile is chosen yet, and the StufImportSettingsId getter then fills
  /// in the first stored profile's id.
  /// </summary>
  private Guid _stufImportSettingsId;

  /// <summary>
  /// file name pattern, file system specific
  /// </summary>
  [ConfigurationHelp("Regular expression that selects file names for import.",
                     Example = @".*\.pdf$",
                     ValidationHint = "Must be a valid .NET regular expression.")]
  public string FileNamePattern { get; set; } = ".*";

  /// <summary>
  /// parent path pattern, file system specific
  /// </summary>
  [ConfigurationHelp("Regular expression that selects parent paths for import.",
                     Example = @".*\\Invoices($|\\)",
                     ValidationHint = "Must be a valid .NET regular expression.")]
  public string ParentPathPattern { get; set; } = ".*";

  /// <summary>
  /// constructor
  /// </summary>
  public BaseAccountSettings()
  {
    // Every new instance gets a fresh id. LoadFromXml overwrites it with the persisted one.
    Id = Guid.NewGuid();
    Name = "<New Account>";
    // The 1900 to 2100 range is wide enough that a fresh account filters out no received dates.
    MaxDateReceived = new DateTime(1900, 1, 1);
    MaxDateReceivedTo = new DateTime(2100, 1, 1);
    // Trigger is assigned directly rather than through TriggerType, so the TriggerType setter's
    // switch does not run for this default.
    Trigger = new TriggerDateModified();
    HostName = "";
    Domain = "";
    Folder = "";
    Proxy = "";
    MsGraphTenantId = "";
    MsGraphClientId = "";
    MsGraphClientSecret = "";
    // Rulesflow must exist before AccountType is assigned on the next line, because the
    // AccountType setter writes Rulesflow.Application.
    Rulesflow = new Rulesflow();
    // Going through the property also sets Rulesflow.Application, here to MailImport.
    AccountType = AccountTypes.Exchange;
    // A fresh account starts with the single folder entry "<Default>". LoadFromXml clears this
    // list for mail accounts, so a loaded mail account keeps only its saved folders.
    MailFolders = new List<string>
    {
      {"<Default>"},
    };
    MailFolderAliases = new List<MailFolderAlias>();
    // Starts with one blank user entry. LoadFromXml replaces the whole list for mail-import
    // accounts.
    MailAccountUsers = new List<MailAccountUser>
    {
      {new MailAccountUser()},
    };
    // Starts empty. LoadFromXml clears and refills it for every account type.
    ApiImportFields = new List<ApiImportField>();
  }

  /// <summary>
  /// base application, determined by account type
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public Applications Application
  {
    get
    {
      // Maps the account type to its application. Exchange and Pst give MailImport; Cleanup,
      // FileSystem, Api and ProcessFromSelector give FileImport. Any other value throws. The
      // AccountType setter reads this property, so assigning an unlisted type throws from that
      // setter after _accountType has already been stored.
      switch (_accountType)
      {
        case AccountTypes.Exchange:
        case AccountTypes.Pst:
          return Applications.MailImport;
        case AccountTypes.Cleanup:
        case AccountTypes.FileSystem:
        case AccountTypes.Api:
        case AccountTypes.ProcessFromSelector:
          return Applications.FileImport;
        default:
          throw new Exception("Unhandled accountType: " + _accountType);
      }
    }
  }

  /// <summary>
  /// id
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Persisted, Identity = true, Editable = false)]
  public Guid Id { get; set; }

  /// <summary>
  /// id
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public int IdDb { get; set; }

  /// <summary>
  /// Name of account
  /// </summary>
  [ConfigurationHelp("Name of this account.", Example = "Invoices mailbox")]
  public string Name { get; set; }

  /// <summary>
  /// Description of account
  /// </summary>
  [ConfigurationHelp("Description of this account and its purpose.")]
  public string Description { get; set; }

  /// <summary>
  /// When account is active
  /// </summary>
  [ConfigurationHelp("Enable or disable this account.")]
  public bool Enabled { get; set; }

  /// <summary>
  /// When account is available to the api and manual import
  /// </summary>
  [ConfigurationHelp("Makes this account available to the API and manual import.")]
  public bool IsApiVisible { get; set; }

  /// <summary>
  /// SanitationMode
  /// </summary>
  [ConfigurationHelp("Determines how imported file names and paths are sanitized.")]
  public SanitationModes SanitationMode { get; set; }

  #region Common Settings

  /// <summary>
  /// host name or path
  /// </summary>
  [ConfigurationHelp("Connection host or source path, depending on the account type.",
                     Example = @"https://mail.example.com/EWS/Exchange.asmx or D:\Import",
                     DependsOn = nameof(AccountType),
                     RequiredWhen = "the selected account type or protocol uses a host or source path")]
  public virtual string HostName { get; set; }

  /// <summary>
  /// host name user friendly alias
  /// </summary>
  public virtual string HostNameAlias { get; set; }
  /// <summary>
  /// host name user friendly alias activated - hide real hostname
  /// </summary>
  public virtual bool HostNameAliasActive { get; set; }

  /// <summary>
  /// import fields
  /// </summary>
  public List<ApiImportField> ApiImportFields { get; set; }

  /// <summary>
  /// Selected container which will be shown if this account is selected by rightclick command from maillist
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public ActivityContainer SelectedExecutionContainer { get; set; }

  /// <summary>
  /// Dynamic Workflow interaction
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public IWorkflow ISelectedWorkflow => SelectedWorkflow;

  /// <summary>
  /// Workflow interaction
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public Workflow SelectedWorkflow
  {
    set => _selectedWorkflow = value;
    get
    {
      // An explicitly set workflow always wins over the container's one.
      if (_selectedWorkflow != null)
        return _selectedWorkflow;
      // Yields null when no container is selected or when the container's settings are not a
      // Workflow.
      return SelectedExecutionContainer?.ActivitySettings as Workflow;
    }
  }

  /// <summary>
  /// Last selected execution settings
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public RuleSettings LastRuleSettings { get; set; }

  /// <summary>
  /// Limit the amount of files imported per polling
  /// </summary>
  [ConfigurationHelp("Maximum number of files or messages imported during one polling run.",
                     ValidationHint = "Use 0 only when the selected importer treats it as unlimited.")]
  public int MaxImportsPerPolling { get; set; }

  /// <summary>
  /// Continuous Import Execution
  /// </summary>
  public bool IsContinuousExecution { get; set; }

  /// <summary>
  /// "Don't import files modified before this date
  /// </summary>
  [ConfigurationHelp("Files or messages received before this date are ignored.")]
  public DateTime MaxDateReceived { get; set; }

  /// <summary>
  /// Used for date range filter
  /// </summary>
  [ConfigurationHelp("Files or messages received after this date are ignored.")]
  public DateTime MaxDateReceivedTo { get; set; }

  /// <summary>
  /// Id of stuf import settings retrieved from profiles collection
  /// </summary>
  public Guid StufImportSettingsId
  {
    get
    {
      // The getter writes state: on a read with an empty id it adopts the id of the first profile
      // in StufImportSettingsProfiles. A null first entry leaves the id empty, so the lookup
      // repeats on every read. This is why SaveToXml can persist a profile id that was never set
      // explicitly.
      if (_stufImportSettingsId == Guid.Empty)
        _stufImportSettingsId = ProfilesCollection.StufImportSettingsProfiles[0]?.Id ?? Guid.Empty;
      return _stufImportSettingsId;
    }
    set => _stufImportSettingsId = value;
  }

  /// <summary>
  /// Resolved anew through ProfilesCollection.LoadSettings on every access, using the possibly
  /// defaulted StufImportSettingsId. Nothing is cached here.
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public StufImportSettings StufImportSettings => (StufImportSettings)ProfilesCollection.LoadSettings(StufImportSettingsId, ProfilesCollection.StufImportSettingsProfiles);

  /// <summary>
  /// cleanup account, download results
  /// </summary>
  public bool IsCleanupDownloadResults { get; set; }

  /// <summary>
  /// cleanup account, move working files back to input folder
  /// </summary>
  public bool IsCleanupWorking { get; set; }

  /// <summary>
  /// mail folder, exchange / pst specific
  /// </summary>
  public string Folder { get; set; }

  /// <summary>
  /// port
  /// </summary>
  [ConfigurationHelp("Network port used by the configured mail connection.",
                     Unit = "TCP port",
                     DependsOn = nameof(AccountType))]
  public int Port { get; set; }

  /// <summary>
  /// domain, exchange specific
  /// </summary>
  [ConfigurationHelp("Authentication domain used by the Exchange connection.",
                     DependsOn = nameof(ExchangeAuthType))]
  public string Domain { get; set; }

  /// <summary>
  /// proxy, exchange specific
  /// </summary>
  [ConfigurationHelp("Optional proxy server used for the mail connection.",
                     Example = "http://proxy.example.com:8080")]
  public string Proxy { get; set; }

  /// <summary>
  /// only import unread messages
  /// </summary>
  public bool ImportUnreadOnly { get; set; }

  /// <summary>
  /// import all mailfolders
  /// </summary>
  public bool ImportAllMailFolders { get; set; }

  /// <summary>
  /// ignore whether a att was processed before (from some other account)
  /// </summary>
  public bool IgnorePreviouslyProcessed { get; set; }

  /// <summary>
  /// extract container / body only
  /// </summary>
  public bool ExtractContainerDataOnly { get; set; }

  /// <summary>
  /// attachment type, email specific
  /// </summary>
  public MailAttachmentTypes AttachmentType { get; set; }

  /// <summary>
  /// account type
  /// </summary>
  [ConfigurationHelp("Connection type of this account.")]
  public AccountTypes AccountType
  {
    get => _accountType;
    set
    {
      // The field is stored first because Application, read on the next line, switches on
      // _accountType. Rulesflow must not be null at this point.
      _accountType = value;
      Rulesflow.Application = Application;
    }
  }
  private AccountTypes _accountType;

  /// <summary>
  /// Auth type, exchange specific
  /// </summary>
  [ConfigurationHelp("Authentication method used for an EWS Exchange connection.",
                     DependsOn = nameof(ExchangeMailProtocol))]
  public ExchangeAuthTypes ExchangeAuthType { get; set; }

  /// <summary>
  /// Mail Protocol, Microsoft Graph or EWS
  /// </summary>
  [ConfigurationHelp("Protocol used to access the Exchange mailbox.",
                     RequiredWhen = "AccountType is Exchange")]
  public ExchangeMailProtocols ExchangeMailProtocol { get; set; }

  /// <summary>
  /// Auth type, Microsoft Graph specific
  /// </summary>
  [ConfigurationHelp("Authentication flow used by Microsoft Graph.",
                     DependsOn = nameof(ExchangeMailProtocol))]
  public MsGraphAuthTypes MsGraphAuthType { get; set; }

  /// <summary>
  /// Mail Graph tennant id, Microsoft Graph specific
  /// </summary>
  [ConfigurationHelp("Microsoft Entra tenant identifier used by Microsoft Graph.",
                     Example = "00000000-0000-0000-0000-000000000000",
                     DependsOn = nameof(MsGraphAuthType),
                     RequiredWhen = "Microsoft Graph authentication is enabled")]
  public string MsGraphTenantId { get; set; }

  /// <summary>
  /// Mail Graph client id, Microsoft Graph specific
  /// </summary>
  [ConfigurationHelp("Application (client) identifier used by Microsoft Graph.",
                     Example = "00000000-0000-0000-0000-000000000000",
                     DependsOn = nameof(MsGraphAuthType),
                     RequiredWhen = "the selected Microsoft Graph authentication flow requires an application")]
  public string MsGraphClientId { get; set; }

  /// <summary>
  /// Mail Graph client secret, Microsoft Graph specific
  /// </summary>
  [ConfigurationHelp("Application secret used by the Microsoft Graph client-credentials flow.",
                     DependsOn = nameof(MsGraphAuthType),
                     RequiredWhen = $"{nameof(MsGraphAuthType)} is {nameof(MsGraphAuthTypes.ClientCredentials)}",
                     Sensitive = true)]
  public string MsGraphClientSecret
  {
    get => _msGraphClientSecret;
    set
    {
      // Null and the eight-asterisk mask both leave the stored secret unchanged. For null, the
      // null-conditional call yields null, which is not equal to false. This lets a display that
      // shows the mask write the value back without wiping the real secret.
      if (value?.Equals("********") == false)
        _msGraphClientSecret = value;
    }
  }
  private string _msGraphClientSecret;

  /// <summary>
  /// Mirror file folder in ORF
  /// </summary>
  public string OrfMirrorFolder { get; set; }
  /// <summary>
  /// Mirror file folder alias in ORF
  /// </summary>
  public string OrfMirrorFolderAlias { get; set; }
  /// <summary>
  /// Mirror file folder alias hiding active in ORF
  /// </summary>
  public bool OrfMirrorFolderAliasActive { get; set; }
  /// <summary>
  /// Generate EORF on all files
  /// </summary>
  public bool GenerateLastOrfOnAllFiles { get; set; }

  /// <summary>
  /// Enable file indexing - stores index of found files
  /// </summary>
  public bool EnableFileIndexing { get; set; }

  /// <summary>
  /// Prevent to check file locking, in cases it wants to check it, and file is noaccess.
  /// </summary>
  public bool PreventLockedFileCheck { get; set; }

  /// <summary>
  /// Prevent execution from stopping after first rule that returns true
  /// </summary>
  public bool PreventRuleStopOnFirst { get; set; }

  /// <summary>
  /// import subdirs
  /// </summary>
  public bool ImportRecursive { get; set; }

  /// <summary>
  /// Import pst attachments recursively (extract inner psts)
  /// </summary>
  public bool ImportPstRecursive { get; set; }

  /// <summary>
  /// Remove empty parent folder
  /// </summary>
  public bool RemoveEmptyParentFolder { get; set; }

  /// <summary>
  /// do not import .imp files
  /// </summary>
  public bool PreventImpFile { get; set; }

  /// <summary>
  /// do not import .err files
  /// </summary>
  public bool PreventErrFile { get; set; }

  /// <summary>
  /// do not import .bsy files
  /// </summary>
  public bool PreventBsyFile { get; set; }

  /// <summary>
  /// order in which files are imported
  /// </summary>
  [ConfigurationHelp("Order in which available files are processed.",
                     DependsOn = nameof(TriggerType))]
  public FileImportSortTypes ImportSortType { get; set; }

  /// <summary>
  /// structure type files, trigger specific
  /// </summary>
  [ConfigurationHelp("Determines whether every file or every folder becomes a separate batch.")]
  public StructureTypes StructureType { get; set; }

  /// <summary>
  /// Trigger type, file system specific
  /// </summary>
  [ConfigurationHelp($"Determines when a file is ready to be imported.",
                     RequiredWhen = $"AccountType is {nameof(AccountTypes.FileSystem)}")]
  public TriggerTypes TriggerType
  {
    get => _triggerType;
    set
    {
      // Re-setting the same type keeps the existing Trigger object and its configuration.
      // LoadFromXml relies on this when the saved type matches the current one.
      if (_triggerType == value)
        return;
      _triggerType = value;
      // Each real change creates a fresh trigger, so settings of the previous trigger are lost.
      // The XML and Script triggers also force StructureType to FolderSeparate. An unlisted value
      // throws after _triggerType has already been updated.
      switch (_triggerType)
      {
        case TriggerTypes.MinTimeModified:
          Trigger = new TriggerDateModified();
          break;
        case TriggerTypes.TriggerSimple:
          Trigger = new TriggerFileSimple();
          break;
        case TriggerTypes.TriggerXml:
          Trigger = new TriggerFileXml();
          StructureType = StructureTypes.FolderSeparate;
          break;
        case TriggerTypes.Script:
          Trigger = new TriggerScript();
          StructureType = StructureTypes.FolderSeparate;
          break;
        default:
          throw new Exception("Unhandled trigger type: " + _triggerType);
      }
    }
  }
  private TriggerTypes _triggerType;

  /// <summary>
  /// Trigger, file system specific
  /// </summary>
  public TriggerBase Trigger { get; set; }

  /// <summary>
  /// rule flow, contains workflows
  /// </summary>
  public IRulesflow Rulesflow { get; set; }

  /// <summary>
  /// all available mail folders
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public List<string> AllMailFolders
  {
    get
    {
      // A list assigned through the setter takes precedence and is returned as is.
      if (_allMailFolders != null)
        return _allMailFolders;
      // The computed result is not stored, so it is rebuilt on each read. FileSystem returns the
      // MailFolders list itself rather than a copy. Exchange and Pst merge configured folders with
      // folders referenced by the rule flow, using case-sensitive string equality. For example,
      // ["<Default>"] plus stored "Done", "Done" gives ["<Default>", "Done"]. Every other account
      // type gets null.
      switch (AccountType)
      {
        case AccountTypes.FileSystem:
          return MailFolders;
        case AccountTypes.Exchange:
        case AccountTypes.Pst:
          return MailFolders.Union(GetStoredMailFolders(this, false).Select(p => p.Key).Distinct()).ToList();
      }
      return null;
    }
    set => _allMailFolders = value;
  }
  /// <summary>
  /// All mail folders retrieved
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Editable = false)]
  public bool AllMailFoldersFilled { get; set; }

  /// <summary>
  /// active mailfolders. mail specific
  /// </summary>
  public List<string> MailFolders { get; set; }
  /// <summary>
  /// User accounts for exchanges
  /// </summary>
  public List<MailAccountUser> MailAccountUsers { get; set; }
  /// <summary>
  /// mail folder aliases, map a mail folder to a alias
  /// </summary>
  public List<MailFolderAlias> MailFolderAliases { get; set; }
  /// <summary>
  /// Configuration file identifier
  /// </summary>
  [ConfigurationProperty(Persistence = ConfigurationPersistence.Runtime, Identity = true, Editable = false)]
  public Guid ProjectId { get; set; }

  private List<SettingsProfile> _storedProfiles;
  private List<string> _allMailFolders;
  #endregion Common Settings

  /// <summary>
  /// Return a list of all imap folders/final completion folders that have been given by other accounts
  /// </summary>
  /// <param name="account"></param>
  /// <param name="isIgnoreCustom"></param>
  /// <returns></returns>
  public List<KeyValuePair<string, string>> GetStoredMailFolders(BaseAccountSettings account, bool isIgnoreCustom = false)
  {
    // Collects (folder path, label) pairs from the given account's rule flow, not from this
    // instance. The label is the workflow or completion name plus a bracketed role. Duplicate
    // paths are kept.
    var result = new List<KeyValuePair<string, string>>();
    // Only top-level activities and the activities directly inside top-level workflows are
    // inspected.
    foreach (var subContainer in account.Rulesflow.Activities)
    {
      var workflow = subContainer.ActivitySettings as Workflow;
      if (workflow != null)
      {
        // Only processed completions whose mail finalize logic is MoveToMailFolder contribute.
        // With isIgnoreCustom, completions marked as having a custom folder are skipped too.
        foreach (var final in workflow.Activities.Where(p => p.ActivitySettings is CompletionProcessedSettings))
        {
          var container = (final.ActivitySettings as CompletionSettings);
          if (container.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
            continue;

          if (isIgnoreCustom && container.IsMailFolderCustom)
            continue;

          result.Add(new KeyValuePair<string, string>(container.MailFolderTargetPath, workflow.Name + " [Processed]"));
        }
        // Same filtering as the processed loop above, labelled "[Error]".
        foreach (var final in workflow.Activities.Where(p => p.ActivitySettings is CompletionErrorSettings))
        {
          var container = (final.ActivitySettings as CompletionSettings);
          if (container.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
            continue;

          if (isIgnoreCustom && container.IsMailFolderCustom)
            continue;

          result.Add(new KeyValuePair<string, string>(container.MailFolderTargetPath, workflow.Name + " [Error]"));
        }
        // The workflow's processing folder is added unconditionally, without the finalize-logic or
        // custom-folder checks. It is dropped later only if it is blank.
        result.Add(new KeyValuePair<string, string>(workflow.MailFolderProcessingPath, workflow.Name + " [Processing]"));
      }

      // Completions placed directly in the rule flow, outside any workflow, are labelled with
      // their own name.
      var settings = subContainer.ActivitySettings as CompletionProcessedSettings;
      if (settings != null && settings.FinalizeLogicMail == FinalizeLogic.MoveToMailFolder)
      {
        // This continue moves to the next top-level activity, skipping the rest of the checks for
        // this one.
        if (isIgnoreCustom && settings.IsMailFolderCustom)
          continue;

        result.Add(new KeyValuePair<string, string>(settings.MailFolderTargetPath, settings.Name + " [Processed]"));
      }

      CompletionErrorSettings errorSettings = subContainer.ActivitySettings as CompletionErrorSettings;
      if (errorSettings != null && errorSettings.FinalizeLogicMail == FinalizeLogic.MoveToMailFolder)
      {
        if (isIgnoreCustom && errorSettings.IsMailFolderCustom)
          continue;

        result.Add(new KeyValuePair<string, string>(errorSettings.MailFolderTargetPath, errorSettings.Name + " [Error]"));
      }
    }
    // Sorting by path happens before blank paths are removed. Both entries with a null path and
    // entries with a whitespace path are removed.
    result = result.OrderBy(p => p.Key).ToList();
    result.RemoveAll(p => string.IsNullOrWhiteSpace(p.Key));
    return result;
  }

  /// <summary>
  /// Update mailfolders in rules and completions with aliases
  /// </summary>
  /// <param name="account"></param>
  public void UpdateMailFolderAliases(BaseAccountSettings account)
  {
    // Rewrites, in place, every move-to-folder target path and workflow processing path in the
    // given account's rule flow. Each path is passed through this instance's alias table. It walks
    // the same activities as GetStoredMailFolders.
    foreach (var subContainer in account.Rulesflow.Activities)
    {
      var workflow = subContainer.ActivitySettings as Workflow;
      if (workflow != null)
      {
        foreach (var final in workflow.Activities.Where(p => p.ActivitySettings is CompletionProcessedSettings))
        {
          var container = (final.ActivitySettings as CompletionSettings);
          if (container.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
            continue;
          container.MailFolderTargetPath = UpdateFolderNameByAlias(container.MailFolderTargetPath);
        }
        foreach (var final in workflow.Activities.Where(p => p.ActivitySettings is CompletionErrorSettings))
        {
          var container = (final.ActivitySettings as CompletionSettings);
          if (container.FinalizeLogicMail != FinalizeLogic.MoveToMailFolder)
            continue;
          container.MailFolderTargetPath = UpdateFolderNameByAlias(container.MailFolderTargetPath);
        }
        // A processing path equal to MailFolder.DefaultFolder is left untouched, so the default
        // marker is never alias-translated.
        if (workflow.MailFolderProcessingPath.Equals(MailFolder.DefaultFolder) == false)
          workflow.MailFolderProcessingPath = UpdateFolderNameByAlias(workflow.MailFolderProcessingPath);
      }

      // A top-level activity is either a processed or an error completion, and continue stops
      // after the first match.
      if (subContainer.ActivitySettings is CompletionProcessedSettings completionSettings && completionSettings.FinalizeLogicMail == FinalizeLogic.MoveToMailFolder)
      {
        completionSettings.MailFolderTargetPath = UpdateFolderNameByAlias(completionSettings.MailFolderTargetPath);
        continue;
      }
      if (subContainer.ActivitySettings is CompletionErrorSettings errorSetting && errorSetting.FinalizeLogicMail == FinalizeLogic.MoveToMailFolder)
      {
        errorSetting.MailFolderTargetPath = UpdateFolderNameByAlias(errorSetting.MailFolderTargetPath);
        continue;
      }
    }
  }

  /// <summary>
  /// Create new folder string based on alias translation
  /// </summary>
  /// <param name="folder"></param>
  /// <returns></returns>
  public string UpdateFolderNameByAlias(string folder)
  {
    // Translates each '/'-separated segment separately. A segment matching, case-insensitively,
    // any entry of an alias's Aliases list is replaced by that alias's first entry. For example,
    // with Aliases ["Inbox","Posteingang"], "Posteingang/Invoices" becomes "Inbox/Invoices".
    // Unmatched and empty segments pass through unchanged. A null folder throws.
    var split = folder.Split('/');
    for (var i = 0; i < split.Length; i++)
    {
      // When several aliases contain the same name, the first alias in MailFolderAliases wins.
      var alias = MailFolderAliases.FirstOrDefault(p => p.Aliases.Any(q => q.Equals(split[i], StringComparison.InvariantCultureIgnoreCase)));
      if (alias != null)
        split[i] = alias.Aliases[0];
    }
    return string.Join("/", split);
  }

  /// <summary>
  /// Save to xml
  /// </summary>
  /// <param name="xml"></param>
  /// <returns></returns>
  public virtual XmlElement SaveToXml(XmlDocument xml)
  {
    // Name is written both as the element's attribute and as a child element. LoadFromXml reads
    // only the attribute.
    var output = xml.CreateElement("AccountSetting");
    output.SetAttribute("Name", Name);
    var node = xml.CreateElement("Id");
    node.InnerText = Id.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("Name");
    node.InnerText = Name;
    output.AppendChild(node);
    node = xml.CreateElement("Description");
    node.InnerText = Description;
    output.AppendChild(node);
    node = xml.CreateElement("Enabled");
    // Booleans are written through bool.ToString, giving "True" or "False".
    node.InnerText = Enabled.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("IsApiVisible");
    node.InnerText = IsApiVisible.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("MaxImportsPerPolling");
    node.InnerText = MaxImportsPerPolling.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("IsContinuousExecution");
    node.InnerText = IsContinuousExecution.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("MaxDateReceived");
    // Written to the second with no fraction or time zone. Sub-second precision and DateTimeKind
    // are not kept.
    node.InnerText = MaxDateReceived.ToString("yyyy-MM-ddTHH:mm:ss");
    output.AppendChild(node);
    node = xml.CreateElement("MaxDateReceivedTo");
    node.InnerText = MaxDateReceivedTo.ToString("yyyy-MM-ddTHH:mm:ss");
    output.AppendChild(node);
    node = xml.CreateElement("StufImportSettingsId");
    // Reading StufImportSettingsId here can assign the first profile's id as a side effect.
    node.InnerText = StufImportSettingsId.ToString();
    output.AppendChild(node);
    // The rule flow writes its own child element. LoadFromXml hands it the whole account node.
    output.AppendChild(Rulesflow.SaveToXml(xml));
    node = xml.CreateElement("ImportSortType");
    // Enums are persisted as their integer values, so renumbering or reordering enum members
    // changes the meaning of existing files.
    node.InnerText = ((int)ImportSortType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("StructureType");
    node.InnerText = ((int)StructureType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("HostName");
    node.InnerText = HostName;
    output.AppendChild(node);
    node = xml.CreateElement("HostNameAlias");
    node.InnerText = HostNameAlias;
    output.AppendChild(node);
    node = xml.CreateElement("FileNamePattern");
    node.InnerText = FileNamePattern;
    output.AppendChild(node);
    node = xml.CreateElement("ParentPathPattern");
    node.InnerText = ParentPathPattern;
    output.AppendChild(node);
    node = xml.CreateElement("OrfMirrorFolder");
    node.InnerText = OrfMirrorFolder;
    output.AppendChild(node);
    node = xml.CreateElement("OrfMirrorFolderAlias");
    node.InnerText = OrfMirrorFolderAlias;
    output.AppendChild(node);
    node = xml.CreateElement("GenerateLastOrfOnAllFiles");
    node.InnerText = GenerateLastOrfOnAllFiles.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ImportRecursive");
    node.InnerText = ImportRecursive.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("RemoveEmptyParentFolder");
    node.InnerText = RemoveEmptyParentFolder.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("TriggerType");
    node.InnerText = ((int)TriggerType).ToString();
    output.AppendChild(node);
    // The trigger writes its own element. LoadFromXml reads it back from the child named
    // "Trigger", after TriggerType has created the matching trigger class.
    output.AppendChild(Trigger.SaveToXml(xml));
    node = xml.CreateElement("PreventLockedFileCheck");
    node.InnerText = PreventLockedFileCheck.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("PreventRuleStopOnFirst");
    node.InnerText = PreventRuleStopOnFirst.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("PreventBsyFile");
    node.InnerText = PreventBsyFile.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("PreventImpFile");
    node.InnerText = PreventImpFile.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("PreventErrFile");
    node.InnerText = PreventErrFile.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("EnableFileIndexing");
    node.InnerText = EnableFileIndexing.ToString();
    output.AppendChild(node);
    // Every element is written regardless of account type. On reload, file-import and
    // mail-specific elements are each read only for the matching Application.
    node = xml.CreateElement("AccountType");
    node.InnerText = ((int)AccountType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("Port");
    node.InnerText = Port.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("Domain");
    node.InnerText = Domain;
    output.AppendChild(node);
    node = xml.CreateElement("Proxy");
    node.InnerText = Proxy;
    output.AppendChild(node);
    node = xml.CreateElement("ImportUnreadOnly");
    node.InnerText = ImportUnreadOnly.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ImportAllMailFolders");
    node.InnerText = ImportAllMailFolders.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ImportRecursive");
    node.InnerText = ImportRecursive.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ImportPstRecursive");
    node.InnerText = ImportPstRecursive.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("IgnorePreviouslyProcessed");
    node.InnerText = IgnorePreviouslyProcessed.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ExtractContainerDataOnly");
    node.InnerText = ExtractContainerDataOnly.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("AttachmentType");
    node.InnerText = ((int)AttachmentType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ExchangeAuthType");
    node.InnerText = ((int)ExchangeAuthType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("ExchangeMailProtocol");
    node.InnerText = ((int)ExchangeMailProtocol).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("MsGraphAuthType");
    node.InnerText = ((int)MsGraphAuthType).ToString();
    output.AppendChild(node);
    node = xml.CreateElement("MsGraphTenantId");
    node.InnerText = MsGraphTenantId;
    output.AppendChild(node);
    node = xml.CreateElement("MsGraphClientId");
    node.InnerText = MsGraphClientId;
    output.AppendChild(node);
    node = xml.CreateElement("MsGraphClientSecret");
    // The secret is stored encrypted. LoadFromXml reverses this with DecryptSettingsValue.
    node.InnerText = PasswordEncryptor.EncryptSettingsValue(MsGraphClientSecret);
    output.AppendChild(node);
    // The folder list element is named "Folders" with "MailFolder" children. LoadFromXml selects
    // exactly the path "Folders/MailFolder".
    var foldersNode = xml.CreateElement("Folders");
    foreach (var value in MailFolders)
    {
      node = xml.CreateElement("MailFolder");
      node.InnerText = value;
      foldersNode.AppendChild(node);
    }
    output.AppendChild(foldersNode);
    node = xml.CreateElement("MailFolderAliases");
    foreach (var value in MailFolderAliases)
      node.AppendChild(value.SaveToXml(xml));
    output.AppendChild(node);
    node = xml.CreateElement("MailAccountUsers");
    foreach (var value in MailAccountUsers)
      node.AppendChild(value.SaveToXml(xml));
    output.AppendChild(node);
    node = xml.CreateElement("ApiImportFields");
    foreach (var value in ApiImportFields)
      node.AppendChild(value.SaveToXml(xml));
    output.AppendChild(node);
    node = xml.CreateElement("IsCleanupDownloadResults");
    node.InnerText = IsCleanupDownloadResults.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("IsCleanupWorking");
    node.InnerText = IsCleanupWorking.ToString();
    output.AppendChild(node);
    node = xml.CreateElement("SanitationMode");
    node.InnerText = ((int)SanitationMode).ToString();
    output.AppendChild(node);
    return output;
  }

  /// <summary>
  /// Load from XML
  /// </summary>
  /// <param name="xnMain"></param>
  /// <param name="optional"></param>
  /// <returns></returns>
  public BaseAccountSettings LoadFromXml(XmlNode xnMain, bool optional)
  {
    // The two-parameter overload always loads the rule flow as well.
    return LoadFromXml(xnMain, optional, true);
  }

  /// <summary>
  /// Load from XML
  /// </summary>
  /// <param name="xnMain"></param>
  /// <param name="optional"></param>
  /// <param name="loadRules"></param>
  /// <returns></returns>
  public virtual BaseAccountSettings LoadFromXml(XmlNode xnMain, bool optional, bool loadRules = true)
  {
    // A missing Name attribute makes this line throw, whatever the value of optional.
    Name = xnMain.Attributes["Name"].Value;
    Description = SettingsLoader.LoadString(xnMain, "Description", optional);
    Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
    Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
    IsApiVisible = SettingsLoader.LoadBoolean(xnMain, "IsApiVisible", optional);
    MaxImportsPerPolling = SettingsLoader.LoadInteger(xnMain, "MaxImportsPerPolling", optional);
    // Always read as optional, so files lacking this element still load.
    IsContinuousExecution = SettingsLoader.LoadBoolean(xnMain, "IsContinuousExecution", true);
    MaxDateReceived = SettingsLoader.LoadDateTime(xnMain, "MaxDateReceived", optional);
    // An empty loaded id is resolved lazily to the first profile by the StufImportSettingsId
    // getter.
    StufImportSettingsId = SettingsLoader.LoadGuid(xnMain, "StufImportSettingsId", optional);

    HostName = SettingsLoader.LoadString(xnMain, "HostName", optional);
    HostNameAlias = SettingsLoader.LoadString(xnMain, "HostNameAlias", optional);
    MaxDateReceivedTo = SettingsLoader.LoadDateTime(xnMain, "MaxDateReceivedTo", optional);
    FileNamePattern = SettingsLoader.LoadString(xnMain, "FileNamePattern", optional);
    // With loadRules false, the current Rulesflow is kept as it is.
    if (loadRules)
      Rulesflow.LoadFromXml(xnMain, optional);
    // Assigned after the rule flow has loaded, so the setter's Rulesflow.Application update
    // applies to the loaded flow. It must come before the Application check below, which depends
    // on it.
    AccountType = (AccountTypes)SettingsLoader.LoadInteger(xnMain, "AccountType", optional);
    ImportRecursive = SettingsLoader.LoadBoolean(xnMain, "ImportRecursive", optional);
    ImportPstRecursive = SettingsLoader.LoadBoolean(xnMain, "ImportPstRecursive", optional);
    // File-import accounts read file-system and trigger settings, and mail accounts read
    // connection and folder settings. Elements of the other group are ignored even if present.
    if (Application == Applications.FileImport)
    {
      StructureType = (StructureTypes)SettingsLoader.LoadInteger(xnMain, "StructureType", optional);
      ImportSortType = (FileImportSortTypes)SettingsLoader.LoadInteger(xnMain, "ImportSortType", optional);
      ParentPathPattern = SettingsLoader.LoadString(xnMain, "ParentPathPattern", optional);
      OrfMirrorFolder = SettingsLoader.LoadString(xnMain, "OrfMirrorFolder", optional);
      OrfMirrorFolderAlias = SettingsLoader.LoadString(xnMain, "OrfMirrorFolderAlias", optional);
      GenerateLastOrfOnAllFiles = SettingsLoader.LoadBoolean(xnMain, "GenerateLastOrfOnAllFiles", optional);
      // An empty parent path pattern falls back to ".*", which matches every path. FileNamePattern
      // gets no such fallback.
      if (string.IsNullOrWhiteSpace(ParentPathPattern))
        ParentPathPattern = ".*";
      PreventLockedFileCheck = SettingsLoader.LoadBoolean(xnMain, "PreventLockedFileCheck", optional);
      PreventRuleStopOnFirst = SettingsLoader.LoadBoolean(xnMain, "PreventRuleStopOnFirst", optional);
      EnableFileIndexing = SettingsLoader.LoadBoolean(xnMain, "EnableFileIndexing", optional);
      PreventImpFile = SettingsLoader.LoadBoolean(xnMain, "PreventImpFile", optional);
      PreventErrFile = SettingsLoader.LoadBoolean(xnMain, "PreventErrFile", optional);
      PreventBsyFile = SettingsLoader.LoadBoolean(xnMain, "PreventBsyFile", optional);
      RemoveEmptyParentFolder = SettingsLoader.LoadBoolean(xnMain, "RemoveEmptyParentFolder", optional);
      // TriggerType is set first so the setter creates the trigger class matching the saved type.
      // The next line then loads into that object. A missing "Trigger" element passes null to the
      // trigger's loader.
      TriggerType = (TriggerTypes)SettingsLoader.LoadInteger(xnMain, "TriggerType", optional);
      Trigger.LoadFromXml(xnMain.SelectSingleNode("Trigger"), optional);
    }
    else
    {
      Port = SettingsLoader.LoadInteger(xnMain, "Port", optional);
      Domain = SettingsLoader.LoadString(xnMain, "Domain", optional);
      AttachmentType = (MailAttachmentTypes)SettingsLoader.LoadInteger(xnMain, "AttachmentType", optional);
      ExchangeAuthType = (ExchangeAuthTypes)SettingsLoader.LoadInteger(xnMain, "ExchangeAuthType", optional);
      // Exchange protocol and Graph settings are always optional, so files without them load with
      // enum zero values and null strings.
      ExchangeMailProtocol = (ExchangeMailProtocols)SettingsLoader.LoadInteger(xnMain, "ExchangeMailProtocol", true);
      MsGraphAuthType = (MsGraphAuthTypes)SettingsLoader.LoadInteger(xnMain, "MsGraphAuthType", true);
      MsGraphTenantId = SettingsLoader.LoadString(xnMain, "MsGraphTenantId", true);
      MsGraphClientId = SettingsLoader.LoadString(xnMain, "MsGraphClientId", true);
      // The stored value is assigned first and then replaced by its decrypted form. A null result
      // is ignored by the setter and keeps the previous secret.
      MsGraphClientSecret = SettingsLoader.LoadString(xnMain, "MsGraphClientSecret", true);
      MsGraphClientSecret = PasswordEncryptor.DecryptSettingsValue(MsGraphClientSecret);
      Proxy = SettingsLoader.LoadString(xnMain, "Proxy", optional);
      ImportUnreadOnly = SettingsLoader.LoadBoolean(xnMain, "ImportUnreadOnly", optional);
      ImportAllMailFolders = SettingsLoader.LoadBoolean(xnMain, "ImportAllMailFolders", optional);
      IgnorePreviouslyProcessed = SettingsLoader.LoadBoolean(xnMain, "IgnorePreviouslyProcessed", optional);
      ExtractContainerDataOnly = SettingsLoader.LoadBoolean(xnMain, "ExtractContainerDataOnly", optional);
      // Clearing removes the constructor defaults ("<Default>" and the blank user), so only saved
      // entries remain. File-import accounts keep the default folder entry because this branch
      // does not run for them.
      MailFolders.Clear();
      foreach (var n in xnMain.SelectNodes("Folders/MailFolder").Cast<XmlNode>())
        MailFolders.Add(n.InnerText);

      MailFolderAliases.Clear();
      foreach (var node in xnMain.SelectNodes("MailFolderAliases/MailFolderAlias").Cast<XmlNode>())
        MailFolderAliases.Add(new MailFolderAlias().LoadFromXml(node, optional));

      MailAccountUsers.Clear();
      foreach (var node in xnMain.SelectNodes("MailAccountUsers/MailAccountUser").Cast<XmlNode>())
        MailAccountUsers.Add(new MailAccountUser().LoadFromXml(node, optional));
    }
    // API import fields are reloaded for every account type.
    ApiImportFields.Clear();
    foreach (var node in xnMain.SelectNodes("ApiImportFields/ApiImportField").Cast<XmlNode>())
      ApiImportFields.Add(new ApiImportField().LoadFromXml(node, optional));
    IsCleanupWorking = SettingsLoader.LoadBoolean(xnMain, "IsCleanupWorking", optional);
    IsCleanupDownloadResults = SettingsLoader.LoadBoolean(xnMain, "IsCleanupDownloadResults", optional);
    SanitationMode = (SanitationModes)SettingsLoader.LoadInteger(xnMain, "SanitationMode", optional);
    // Returns the same instance so callers can chain or assign the loaded result.
    return this;
  }
  #region Validation

  /// <summary>
  /// Validate
  /// </summary>
  /// <param name="parentIds"></param>
  /// <returns></returns>
  public virtual List<ValidateResult> Validate(List<Guid> parentIds)
  {
    // Adds this account's id to the caller's parentIds list, and each result created here is given
    // that same list. A disabled account produces no results at all.
    var output = new List<ValidateResult>();
    parentIds.Add(Id);
    ValidateResult.Weights weight = ValidateResult.Weights.Error;
    if (Enabled)
    {
      if (string.IsNullOrEmpty(Name))
        output.Add(new ValidateResult("Name cannot be empty", weight, ValidateResult.ObjectTypes.Account, parentIds));
      // Cleanup accounts skip rule-flow validation. The cast assumes Rulesflow is the concrete
      // Rulesflow type.
      if (_accountType != AccountTypes.Cleanup)
        output.AddRange((Rulesflow as Rulesflow).Validate());
      // Runs before the trigger, host and Exchange checks, so only the name and rule-flow results
      // get the object label, name and id stamped. Later results keep their defaults.
      foreach (var o in output)
      {
        o.ObjectTypeString = o.ObjectType == ValidateResult.ObjectTypes.RulesFlow ? "Rules flow" : @"Account Properties";
        o.ObjectName = Name;
        o.ObjectId = Id;
      }

      // Chosen by TriggerType for every account type. Patterns are compiled by matching them
      // against an empty string with the Global.RegexTimeout limit in milliseconds. An invalid
      // pattern surfaces as ArgumentException. XML triggers have no checks, and script triggers
      // report their own results.
      switch (TriggerType)
      {
        case TriggerTypes.MinTimeModified:
        case TriggerTypes.TriggerSimple:
          try
          {
            Regex.Match("", FileNamePattern, RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
          }
          catch (ArgumentException ex)
          {
            output.Add(new ValidateResult("Invalid file name pattern: " + ex.Message, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
          }

          try
          {
            Regex.Match("", ParentPathPattern, RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
          }
          catch (ArgumentException ex)
          {
            output.Add(new ValidateResult("Invalid parent path pattern: " + ex.Message, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
          }
          break;
        case TriggerTypes.TriggerXml:
          break;
        case TriggerTypes.Script:
          output.AddRange(Trigger.Validate());
          break;
      }

      // Script triggers need no root folder. A host containing "||" is not checked with
      // Directory.Exists, and any other host is checked on the machine running the validation.
      if (_accountType == AccountTypes.FileSystem || _accountType == AccountTypes.Pst)

      {
        if (_triggerType != TriggerTypes.Script)
        {
          if (string.IsNullOrWhiteSpace(HostName))
            output.Add(new ValidateResult("Import Rootfolder is empty", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
          else if (!HostName.Contains("||") && !Directory.Exists(HostName))
            output.Add(new ValidateResult("Import Rootfolder '" + HostName + "' does not exist", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
        }
      }

      // EWS needs HostName. Graph needs tenant and client ids, and the secret only for the
      // client-credentials flow. In both cases at least one enabled user is required.
      if (AccountType == AccountTypes.Exchange)
      {
        if (ExchangeMailProtocol == ExchangeMailProtocols.Ews)
        {
          if (string.IsNullOrEmpty(HostName))
            output.Add(new ValidateResult("Hostname not set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
        }
        else if (ExchangeMailProtocol == ExchangeMailProtocols.MsGraph)
        {
          if (string.IsNullOrWhiteSpace(MsGraphTenantId))
            output.Add(new ValidateResult("MS Graph TenantId not set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
          if (string.IsNullOrWhiteSpace(MsGraphClientId))
            output.Add(new ValidateResult("MS Graph ClientId not set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
          if (MsGraphAuthType == MsGraphAuthTypes.ClientCredentials && string.IsNullOrWhiteSpace(MsGraphClientSecret))
            output.Add(new ValidateResult("MS Graph ClientSecret not set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
        }
        if (MailAccountUsers.Count(p => p.Enabled) == 0)
          output.Add(new ValidateResult("Atleast 1 user must be added and enabled for this account", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, parentIds));
        // Each user is validated against the rules of the selected protocol, and aliases are
        // validated after all users.
        foreach (var user in MailAccountUsers)
        {
          if (ExchangeMailProtocol == ExchangeMailProtocols.MsGraph)
            output.AddRange(user.ValidateMsGraph(parentIds, MsGraphAuthType));
          else
            output.AddRange(user.Validate(parentIds, _accountType, ExchangeAuthType));
        }
        foreach (MailFolderAlias item in MailFolderAliases)
          output.AddRange(item.Validate(parentIds));
      }
    }

    return output;
  }
  #endregion Validation

  #region Config migration

  /// <summary>
  /// Migrate config file
  /// </summary>
  /// <param name="migration"></param>
  public virtual void Migrate(ConfigMigration migration)
  {
    // Only HostName is passed through the configuration migration, using the Table migration
    // property.
    HostName = migration.Migrate(HostName, MigrationProperties.Table, false);
  }
  #endregion Config migration

  /// <summary>
  /// Has script sett
  /// </summary>
  /// <param name="name"></param>
  /// <returns></returns>
  public virtual int HasScriptCnt(string name)
  {
    // Returns 1 when the trigger is a script trigger whose class name matches name
    // case-insensitively, otherwise 0. A null script class counts as no match.
    TriggerScript scriptTrigger = Trigger as TriggerScript;
    if (scriptTrigger != null)
      if (scriptTrigger.ScriptClass?.Equals(name, StringComparison.InvariantCultureIgnoreCase) ?? false)
        return 1;
    return 0;
  }


  /// <summary>
  /// Replace script
  /// </summary>
  /// <param name="oldName"></param>
  /// <param name="newName"></param>
  public virtual void ReplaceScript(string oldName, string newName)
  {
    // Renames only on a case-insensitive match with oldName. Other trigger types and null script
    // classes are left alone.
    TriggerScript scriptTrigger = Trigger as TriggerScript;
    if (scriptTrigger != null)
      if (scriptTrigger.ScriptClass?.Equals(oldName, StringComparison.InvariantCultureIgnoreCase) ?? false)
        scriptTrigger.ScriptClass = newName;
  }

  /// <summary>
  /// Store items for copy and paste functionality
  /// </summary>
  public void StoreItems()
  {
    // Keeps the STUF profile for copying only when it is not the default profile. Reading
    // StufImportSettings resolves it through ProfilesCollection at this moment.
    this.Rulesflow.StoreItems();
    foreach (var field in ApiImportFields)
      field.StoreItems();
    _storedProfiles = new List<SettingsProfile>();
    if (!StufImportSettings.IsDefault)
      _storedProfiles.Add(StufImportSettings);
  }

  /// <summary>
  /// Clear items after copy and paste functionality
  /// </summary>
  public void UnStoreItems()
  {
    // Resets the stored list to null, so GetChildComponents must not be enumerated again until
    // StoreItems runs.
    this.Rulesflow.UnStoreItems();
    foreach (var field in ApiImportFields)
      field.UnStoreItems();
    StufImportSettings.UnStoreItems();
    _storedProfiles = null;
  }

  /// <summary>
  /// Get child components for copy and paste functionality
  /// </summary>
  /// <returns></returns>
  public IEnumerable<IItemsCopyPaste> GetChildComponents()
  {
    // Lazily yields components in order: rule flow, then API import fields, then stored profiles.
    // _storedProfiles is only non-null between StoreItems and UnStoreItems, so enumeration must
    // finish inside that window.
    foreach (var c in Rulesflow.GetChildComponents())
      yield return c;
    foreach (var field in ApiImportFields)
      foreach (var c in field.GetChildComponents())
        yield return c;
    foreach (var profile in _storedProfiles)
      yield return profile;
  }

  /// <summary>
  /// Perform update procedure after pasting a copy or when reloaded
  /// </summary>
  /// <param name="logic"></param>
  public void UpdateFromStored(RulePasteLogic logic)
  {
  }

  /// <summary>
  /// Has component id
  /// </summary>
  /// <param name="id"></param>
  /// <returns></returns>
  public bool HasComponentId(Guid id)
  {
    // Searches only the rule flow and the API import fields. Stored profiles are not checked.
    if (Rulesflow.HasComponentId(id))
      return true;
    foreach (var field in ApiImportFields)
      if (field.HasComponentId(id))
        return true;
    return false;
  }

  /// <summary>
  /// Replace component id
  /// </summary>
  /// <param name="oldId"></param>
  /// <param name="newId"></param>
  public void ReplaceComponentId(Guid oldId, Guid newId)
  {
    // The id is replaced in both the rule flow and every API import field. Stored profiles are not
    // touched.
    Rulesflow.ReplaceComponentId(oldId, newId);
    foreach (var field in ApiImportFields)
      field.ReplaceComponentId(oldId, newId);
  }

  /// <summary>
  /// Routes the interface call to the two-parameter overload, so loading through ISettingsObject
  /// always includes the rule flow.
  /// </summary>
  ISettingsObject ISettingsObject.LoadFromXml(XmlNode xnMain, bool optional)
  {
    return LoadFromXml(xnMain, optional);
  }
}
