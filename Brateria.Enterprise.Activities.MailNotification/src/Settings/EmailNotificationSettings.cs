/*
 * Holds the settings of one email notification: recipient, subject, body or body file, attachment
 * options, reply handling and a reference to an outgoing-mail profile. The profile is kept as a
 * Guid and resolved through the static GetOutgoingMailSettings event. When no handler is attached,
 * the runtime copy in OutgoingMailSettingsStored is used instead. SaveToXml and LoadFromXml use
 * matching element names. Validate, Migrate and the component-id methods all work through the
 * resolved profile or its id. Each of the six subclasses either drops the recipient requirement or
 * also migrates the recipient address with its own migration property.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.MailNotification.Settings
{
  [Serializable()]
  public abstract class EmailNotificationSettings : SettingsProfile
  {
    /// <summary>
    /// Static, so one handler set serves every instance. It receives a profile id and returns the
    /// matching profile. With several handlers attached, the last handler's return value is the one
    /// used.
    /// </summary>
    public static event Func<Guid, OutgoingMailSettings> GetOutgoingMailSettings;

    /// <summary>
    /// Subclasses may clear isEmailToRequired in their own constructors, which run after this one.
    /// DocumentNameFormat is not initialised and stays null until set or loaded.
    /// </summary>
    public EmailNotificationSettings()
    {
      isEmailToRequired = true;
      OutgoingMailTo = "";
      OutgoingMailSubject = "";
      OutgoingMailBody = "";
    }

    private Guid _outgoingMailSettingsId;

    [ConfigurationHelp("Identifier of the outgoing-mail profile used to send this notification.", 
      RequiredWhen = "Enabled is true")]
    public Guid OutgoingMailSettingsId
    {
      get
      {
        // Resolution is lazy and only happens while the id is Guid.Empty. With no handler, or a
        // handler returning null, the id stays empty and the event is asked again on the next
        // read.
        if (_outgoingMailSettingsId == Guid.Empty)
        {
          // The handler is asked with Guid.Empty, and whatever profile Id it returns is cached in
          // the field. Later reads then skip the event.
          _outgoingMailSettingsId = GetOutgoingMailSettings?.Invoke(_outgoingMailSettingsId)?.Id ?? Guid.Empty;
        }
        return _outgoingMailSettingsId;
      }
      set { _outgoingMailSettingsId = value; }
    }

    /// <summary>
    /// Runtime copy of the resolved outgoing-mail profile used during external processing.
    /// Configure <see cref="OutgoingMailSettingsId"/> for persisted settings.
    /// </summary>
    [ConfigurationHelp("Runtime copy of the resolved outgoing-mail profile used during external processing. Configure OutgoingMailSettingsId for persisted settings.")]
    public OutgoingMailSettings OutgoingMailSettingsStored { get; set; }

    /// <summary>
    /// Resolved outgoing-mail profile. Set <see cref="OutgoingMailSettingsId"/> when editing through the CLI.
    /// </summary>
    [ConfigurationHelp("Resolved outgoing-mail profile. Set OutgoingMailSettingsId when editing through the CLI.")]
    public OutgoingMailSettings OutgoingMailSettings
    {
      get
      {
        // This reads the field directly, so it does not trigger the lazy resolution above.
        // Whenever a handler is attached, OutgoingMailSettingsStored is ignored, even if the
        // handler returns null.
        return GetOutgoingMailSettings != null ? GetOutgoingMailSettings.Invoke(_outgoingMailSettingsId) : OutgoingMailSettingsStored;
      }
    }

    [ConfigurationHelp("Enables this email notification.")]
    public bool Enabled { get; set; }

    [ConfigurationHelp("Attaches the originally imported object, such as the MSG file, source file or source folder package.", 
      DependsOn = "Enabled")]
    public bool IncludeOrgObjectAsAttachment { get; set; }

    [ConfigurationHelp("Attaches the original attachments from the imported message.", 
      DependsOn = "Enabled")]
    public bool IncludeOriginalAttachments { get; set; }

    [ConfigurationHelp("Attaches the documents currently present in the workflow.", 
      DependsOn = "Enabled")]
    public bool IncludeDocuments { get; set; }

    [ConfigurationHelp("Filename template used for attached workflow documents.", 
      RequiredWhen = "IncludeDocuments is true")]
    public string DocumentNameFormat { get; set; }

    /// <summary>
    /// Read only by Validate. When false, an invalid or token-based OutgoingMailTo is not reported.
    /// </summary>
    protected bool isEmailToRequired;

    [ConfigurationHelp("Recipient email address or a field-token expression that resolves to one. Validation requires a valid address when the notification type requires a recipient.", 
      Example = "recipient@example.com")]
    public string OutgoingMailTo { get; set; }
    [ConfigurationHelp("Email body text, or the path of the external body file when BodyType is External.", 
      RequiredWhen = "Enabled is true")]
    public string OutgoingMailBody { get; set; }
    [ConfigurationHelp("Email subject. An empty subject produces a validation warning when the notification is enabled.")]
    public string OutgoingMailSubject { get; set; }
    [ConfigurationHelp("Controls whether an imported-message reply is sent now, stored for later, or a previously stored reply is sent.")]
    public ReplyMsgHandling ReplyMessageHandling { get; set; }
    [ConfigurationHelp("Adds the reply message object to the workflow for use by later activities.", 
      DependsOn = "ReplyMessageHandling")]
    public bool AddReplyMsgToFlow { get; set; }
    [ConfigurationHelp("Adds the reply body content to the workflow for use by later activities.", 
      DependsOn = "ReplyMessageHandling")]
    public bool AddReplyBodyToFlow { get; set; }
    [ConfigurationHelp("Selects an inline email body or an external text/HTML file. External mode requires OutgoingMailBody to contain a file path.")]
    public NotificationBodyType BodyType { get; set; }
    public override XmlElement SaveToXml(XmlDocument xml)
    {
      // The element is named after the runtime type, so each subclass writes under its own element
      // name.
      XmlElement xnMain = xml.CreateElement(GetType().FullName);
      xnMain = SaveBaseToXml(xml, xnMain);

      XmlElement xnKey;

      xnKey = xml.CreateElement("OutgoingMailSettingsId");
      // This goes through the property getter, so saving can resolve and cache the profile id as a
      // side effect.
      xnKey.InnerText = OutgoingMailSettingsId.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("Enabled");
      xnKey.InnerText = Enabled.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("OutgoingMailTo");
      xnKey.InnerText = OutgoingMailTo;
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("OutgoingMailBody");
      xnKey.InnerText = OutgoingMailBody;
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("OutgoingMailSubject");
      xnKey.InnerText = OutgoingMailSubject;
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("IncludeOrgObjectAsAttachment");
      xnKey.InnerText = IncludeOrgObjectAsAttachment.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("IncludeOriginalAttachments");
      xnKey.InnerText = IncludeOriginalAttachments.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("IncludeDocuments");
      xnKey.InnerText = IncludeDocuments.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("DocumentNameFormat");
      xnKey.InnerText = DocumentNameFormat;
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("ReplyMessageHandling");
      // Enums are stored as their integer values. Renumbering ReplyMsgHandling or
      // NotificationBodyType would change the meaning of saved files.
      xnKey.InnerText = ((int)ReplyMessageHandling).ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("AddReplyMsgToFlow");
      xnKey.InnerText = AddReplyMsgToFlow.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("AddReplyBodyToFlow");
      xnKey.InnerText = AddReplyBodyToFlow.ToString();
      xnMain.AppendChild(xnKey);

      xnKey = xml.CreateElement("BodyType");
      xnKey.InnerText = ((int)BodyType).ToString();
      xnMain.AppendChild(xnKey);

      return xnMain;
    }
    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
      // Elements are looked up by name, so their order in the XML does not matter. The optional
      // flag is passed to each loader unchanged.
      LoadBaseToXml(xnMain);
      // A loaded Guid.Empty is not resolved here. Resolution happens on the next read of
      // OutgoingMailSettingsId.
      OutgoingMailSettingsId = SettingsLoader.LoadGuid(xnMain, "OutgoingMailSettingsId", optional);
      Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
      OutgoingMailTo = SettingsLoader.LoadString(xnMain, "OutgoingMailTo", optional);
      OutgoingMailBody = SettingsLoader.LoadString(xnMain, "OutgoingMailBody", optional);
      OutgoingMailSubject = SettingsLoader.LoadString(xnMain, "OutgoingMailSubject", optional);
      IncludeOrgObjectAsAttachment = SettingsLoader.LoadBoolean(xnMain, "IncludeOrgObjectAsAttachment", optional);
      IncludeOriginalAttachments = SettingsLoader.LoadBoolean(xnMain, "IncludeOriginalAttachments", optional);
      IncludeDocuments = SettingsLoader.LoadBoolean(xnMain, "IncludeDocuments", optional);
      DocumentNameFormat = SettingsLoader.LoadString(xnMain, "DocumentNameFormat", optional);
      ReplyMessageHandling = (ReplyMsgHandling)SettingsLoader.LoadInteger(xnMain, "ReplyMessageHandling", optional);
      AddReplyMsgToFlow = SettingsLoader.LoadBoolean(xnMain, "AddReplyMsgToFlow", optional);
      AddReplyBodyToFlow = SettingsLoader.LoadBoolean(xnMain, "AddReplyBodyToFlow", optional);
      BodyType = (NotificationBodyType)SettingsLoader.LoadInteger(xnMain, "BodyType", optional);

      return this;
    }

    /// <summary>
    /// Returns email body content either from the email body, or an external file (depending on preference in settings file)
    /// </summary>
    public string GetOutgoingMailBody(IFieldPopulator pop, IDocumentProcess docProcess)
    {
      // Inline content is returned as stored, without running it through pop.ConvertText.
      if (BodyType == NotificationBodyType.Content)
        return OutgoingMailBody;

      try
      {
        // For External, only the path is converted with the field populator before reading, so the
        // path may contain field tokens.
        return File.ReadAllText(pop.ConvertText(OutgoingMailBody, docProcess));
      }
      catch (Exception e)
      {
        // Any failure is rethrown as a plain Exception. Its message holds the converted path and
        // the original message, but not the original exception object.
        throw new Exception($"Error loading external body content file '{ pop.ConvertText(OutgoingMailBody, docProcess) }' : {e.Message}");
      }
    }
    public override List<ValidateResult> Validate()
    {
      // The parameterless overload treats the settings as not being a content reply, so the
      // {CEArchive} subject check is skipped.
      return Validate(false);
    }

    public virtual List<ValidateResult> Validate(bool isContentReply)
    {
      List<ValidateResult> results = new List<ValidateResult>();

      // Disabled notifications always validate to an empty list, whatever else is configured.
      if (Enabled)
      {
        RegexUtilities ru = new RegexUtilities();

        // IsValidEmail runs first even when a recipient is not required. Only the combination of
        // invalid address and required recipient produces an error.
        if (!ru.IsValidEmail(OutgoingMailTo) && isEmailToRequired)
        {
          results.Add(new ValidateResult($"Email To '{ OutgoingMailTo }' does not contain a valid email"));
        }

        // Because of the else-if, an empty subject skips the {CEArchive} check. The token search
        // is case-insensitive, so "Re: {ceArchive.Name}" matches.
        if (string.IsNullOrEmpty(OutgoingMailSubject))
          results.Add(new ValidateResult("Email subject is empty", ValidateResult.Weights.Warning));
        else if (isContentReply && OutgoingMailSubject.ToUpper().Contains("{CEARCHIVE"))
        {
          results.Add(new ValidateResult("Email Notification Originator: A {CEArchive} field can only be used when contentsettings reply message handling is set to 'None'"));
        }

        // Body rules depend on BodyType: empty inline text is only a warning, while an empty
        // external file path is an error.
        if (BodyType == NotificationBodyType.Content && string.IsNullOrWhiteSpace(OutgoingMailBody))
          results.Add(new ValidateResult("Email body is empty", ValidateResult.Weights.Warning));

        if (BodyType == NotificationBodyType.External && string.IsNullOrWhiteSpace(OutgoingMailBody))
          results.Add(new ValidateResult("Email body file path cannot be empty", ValidateResult.Weights.Error));

        // Outgoing mail settings validation
        if (OutgoingMailSettings?.IsDefault ?? true)
        {
          // A null profile and a profile reporting IsDefault both produce this error. The profile
          // is obtained through the event when a handler is attached.
          results.Add(new ValidateResult("Outgoing mail settings are not set"));
        }

        // A name format is needed only when workflow documents are attached.
        if (IncludeDocuments && string.IsNullOrWhiteSpace(DocumentNameFormat))
        {
          results.Add(new ValidateResult("Document name format not set"));
        }
      }

      return results;
    }
    public override void Migrate(ConfigMigration migration)
    {
      // Settings that still report IsDefault are left untouched, including their profile.
      if (!IsDefault)
      {
        // The resolved profile object is migrated in place. When it resolves to null, nothing is
        // migrated.
        OutgoingMailSettings?.Migrate(migration);


        // Only migrate body if configured as an external file
        if (BodyType == NotificationBodyType.External)
        {
          // Inline body text is never passed to migration, only an external file path.
          OutgoingMailBody = migration.Migrate(OutgoingMailBody);
        }
      }
    }
    public override void StoreItems()
    {
      // Adds the currently resolved profile, which may be null when nothing resolves.
      StoredComponents.Add(OutgoingMailSettings);
    }
    public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
    {
      // Base linking runs first, so StoredComponents holds the linked components before the search
      // below.
      base.LinkStoredProfiles(storedProfiles);

      // Set outgoing settings
      SettingsProfile outgoingMailSettings = StoredComponents.OfType<SettingsProfile>()
                                                               .FirstOrDefault();

      // The first SettingsProfile in StoredComponents is taken as the outgoing-mail profile. If
      // none is found, the existing id is kept.
      if (outgoingMailSettings != null)
        OutgoingMailSettingsId = outgoingMailSettings.Id;
    }
    public override bool HasComponentId(Guid id)
    {
      // Reads through the getter, so checking an id can trigger lazy resolution of an empty one.
      return OutgoingMailSettingsId == id;
    }
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
      // Only a matching id is replaced. Any other value is left as it is.
      if (OutgoingMailSettingsId == oldId)
        OutgoingMailSettingsId = newId;
    }
  }

  /// <summary>
  /// Forward variant for error cases: the recipient address is also migrated.
  /// </summary>
  [Serializable]
  public class EmailNotificationSettingsErrorForward : EmailNotificationSettings
  {
    public override void Migrate(ConfigMigration migration)
    {
      if (!IsDefault)
      {
        // The base migration runs first. It repeats the IsDefault check, so both steps are skipped
        // together for default settings.
        base.Migrate(migration);
        // The recipient is rewritten using the error import filter's from-address migration
        // property.
        OutgoingMailTo = migration.Migrate(OutgoingMailTo, MigrationProperties.ErrorImportFilterFromAddress);
      }
    }
  }

  [Serializable]
  public class EmailNotificationSettingsErrorOriginator : EmailNotificationSettings
  {
    public EmailNotificationSettingsErrorOriginator()
    {
      // Recipient not required, so validation accepts an empty or token-only OutgoingMailTo.
      isEmailToRequired = false;
    }
  }

  [Serializable]
  public class EmailNotificationSettingsErrorOther : EmailNotificationSettings
  {
    /// <summary>
    /// Same recipient migration as the error forward variant, using the error import filter
    /// property.
    /// </summary>
    public override void Migrate(ConfigMigration migration)
    {
      if (!IsDefault)
      {
        base.Migrate(migration);
        OutgoingMailTo = migration.Migrate(OutgoingMailTo, MigrationProperties.ErrorImportFilterFromAddress);
      }
    }
  }

  [Serializable]
  public class EmailNotificationSettingsImportedForward : EmailNotificationSettings
  {
    /// <summary>
    /// Imported-message variant: after base migration, the recipient is migrated with the imported
    /// import filter's from-address property.
    /// </summary>
    public override void Migrate(ConfigMigration migration)
    {
      if (!IsDefault)
      {
        base.Migrate(migration);
        OutgoingMailTo = migration.Migrate(OutgoingMailTo, MigrationProperties.ImportedImportFilterFromAddress);
      }
    }
  }

  [Serializable]
  public class EmailNotificationSettingsImportedOriginator : EmailNotificationSettings
  {
    public EmailNotificationSettingsImportedOriginator()
    {
      // As with the error originator, a missing or unresolved recipient is not reported by
      // Validate.
      isEmailToRequired = false;
    }
  }

  [Serializable]
  public class EmailNotificationSettingsImportedOther : EmailNotificationSettings
  {
    /// <summary>
    /// Same as the imported forward variant: base migration, then the recipient is migrated with
    /// the imported import filter property.
    /// </summary>
    public override void Migrate(ConfigMigration migration)
    {
      if (!IsDefault)
      {
        base.Migrate(migration);
        OutgoingMailTo = migration.Migrate(OutgoingMailTo, MigrationProperties.ImportedImportFilterFromAddress);
      }
    }
  }
}
