/*
 * Edits an e-mail notification profile, binding its recipient, subject, body, attachment and reply
 * options and showing or hiding fields by the profile's concrete subtype. The outgoing mail server
 * is picked through a ProfileStringSelectViewModel built in the constructor. The visibility
 * properties are plain getters, so any setter that affects one must also raise that property's
 * name, as BodyType and ReplyMessageHandling do. A null subject or body is turned into an empty
 * string on read. The body path can be chosen through a file dialog.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Brateria.Enterprise.Activities.MailNotification;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.EmailNotificationViewModels
{
  public class EmailNotificationViewModel : SettingsProfileViewModel
  {
    private readonly bool _isError;
    private ProfileStringSelectViewModel _outgoingMailSettingsVm;

    public EmailNotificationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent, bool isError = false)
      : base(selectedProfile, parent)
    {
      // The selector lists the configured outgoing-mail profiles and works on the profile's own
      // OutgoingMailSettings value. The cast assumes an EmailNotificationSettings profile.
      OutgoingMailSettingsVm = new ProfileStringSelectViewModel(Resources.OutgoingMail_Title, ProfilesCollection.OutgoingMailSettingsProfiles,
                                           ((EmailNotificationSettings)selectedProfile).OutgoingMailSettings,
                                           typeof(OutgoingMailSettingsViewModel), SelectedProfile, this);
      _isError = isError;
      Icon = "/Brateria.Enterprise.Designer;component/Images/EmailOK_16.png";
    }

    public EmailNotificationSettings Settings
    {
      get { return (EmailNotificationSettings) SelectedProfile; }
      set
      {
        SelectedProfile = value;
        // This notifies with an empty property name instead of listing properties, since every
        // property here reads from the profile.
        OnPropertyChanged("");
      }
    }

    public bool IsEnabled
    {
      get { return Settings.Enabled; }
      set
      {
        Settings.Enabled = value;
        OnPropertyChanged("IsEnabled");
      }
    }

    public string OriginalObjectCaption
    {
      get
      {
        // Only the file-import and mail-import plugins have a caption; reading this under any
        // other loaded plugin throws NotImplementedException.
        switch (Global.LoadedPlugin)
        {
          case Applications.FileImport:
            return Resources.Message_EmailNotification_IncludeFiles;
          case Applications.MailImport:
            return Resources.Message_EmailNotification_IncludeOriginalMsg;
          default:
            throw new System.NotImplementedException("Invalid plugin:" + Global.LoadedPlugin.ToString());
        }
      }
    }

    public NotificationBodyType BodyType
    {
      get { return Settings.BodyType; }
      set
      {
        // Switching the type clears the body, which holds inline content or an external file path
        // depending on the type. The two visibility properties are notified because they derive
        // from BodyType.
        if (value == Settings.BodyType)
          return;
        Settings.BodyType = value;
        OutgoingMailBody = "";
        OnPropertyChanged("BodyType");
        OnPropertyChanged("ShowBodyContent");
        OnPropertyChanged("ShowBodyExternal");
      }
    }

    public bool IncludeOrgObjectAsAttachment
    {
      get { return Settings.IncludeOrgObjectAsAttachment; }
      set
      {
        Settings.IncludeOrgObjectAsAttachment = value;
        OnPropertyChanged("IncludeOrgObjectAsAttachment");
      }
    }

    public bool IncludeOriginalAttachments
    {
      get { return Settings.IncludeOriginalAttachments; }
      set
      {
        Settings.IncludeOriginalAttachments = value;
        OnPropertyChanged("IncludeOriginalAttachments");
      }
    }

    public bool IncludeDocuments
    {
      get { return Settings.IncludeDocuments; }
      set
      {
        Settings.IncludeDocuments = value;
        OnPropertyChanged("IncludeDocuments");
      }
    }

    public string DocumentNameFormat
    {
      get { return Settings.DocumentNameFormat; }
      set
      {
        Settings.DocumentNameFormat = value;
        OnPropertyChanged("DocumentNameFormat");
      }
    }

    public string OutgoingMailTo
    {
      get { return Settings.OutgoingMailTo; }
      set
      {
        // Surrounding whitespace is trimmed, and null stays null.
        Settings.OutgoingMailTo = value?.Trim();
        OnPropertyChanged("OutgoingMailTo");
      }
    }

    public Visibility ContentVisibility
    {
      // The content fields are hidden only when a stored reply is sent.
      get { return ((EmailNotificationSettings)SelectedProfile).ReplyMessageHandling == ReplyMsgHandling.SendStoredReply
                     ? Visibility.Collapsed
                     : Visibility.Visible; }
    }

    public Visibility ReplyVisibility
    {
      get
      {
        // Reply options apply only to the Error and Imported originator subtypes.
        if ((SelectedProfile is EmailNotificationSettingsErrorOriginator || SelectedProfile is EmailNotificationSettingsImportedOriginator))
          return Visibility.Visible;
        else
          return Visibility.Collapsed;
      }
    }

    public Visibility ShowTo
    {
      get
      {
        // The To field shows for the Forward and Other subtypes, and not for the originator ones.
        if((SelectedProfile is EmailNotificationSettingsErrorForward || SelectedProfile is EmailNotificationSettingsImportedForward ||
            SelectedProfile is EmailNotificationSettingsErrorOther || SelectedProfile is EmailNotificationSettingsImportedOther))
          return Visibility.Visible;
        else
          return Visibility.Collapsed;
      }
    }

    public Visibility ShowIncludeOriginalAttachments
    {
      get
      {
        // Original attachments apply to the Forward and Originator subtypes.
        if ((SelectedProfile is EmailNotificationSettingsErrorForward || SelectedProfile is EmailNotificationSettingsImportedForward ||
            SelectedProfile is EmailNotificationSettingsErrorOriginator || SelectedProfile is EmailNotificationSettingsImportedOriginator))
          return Visibility.Visible;
        else
          return Visibility.Collapsed;
      }
    }

    public Visibility ShowIncludeConvertedAttachments
    {
      get
      {
        // Converted attachments apply only to the three Imported subtypes.
        if ((SelectedProfile is EmailNotificationSettingsImportedOther || SelectedProfile is EmailNotificationSettingsImportedForward ||
            SelectedProfile is EmailNotificationSettingsImportedOriginator))
          return Visibility.Visible;
        else
          return Visibility.Collapsed;
      }
    }

    public Visibility ShowBodyContent
    {
      // ShowBodyContent and ShowBodyExternal are complementary: exactly one of them is Visible for
      // any body type.
      get { return BodyType == NotificationBodyType.Content ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility ShowBodyExternal
    {
      get { return BodyType != NotificationBodyType.Content ? Visibility.Visible : Visibility.Collapsed; }
    }


    public string OutgoingMailBody
    {
      get
      {
        // A null body is replaced with an empty string in the settings on read, so callers such as
        // BrowseBodyFilePath never see null.
        if (Settings.OutgoingMailBody == null) Settings.OutgoingMailBody = "";
        return Settings.OutgoingMailBody;
      }
      set
      {
        Settings.OutgoingMailBody = value;
        OnPropertyChanged("OutgoingMailBody");
      }
    }

    public string OutgoingMailSubject
    {
      get
      {
        if (Settings.OutgoingMailSubject == null) Settings.OutgoingMailSubject = "";
        return Settings.OutgoingMailSubject;
      }
      set
      {
        // The setter writes and notifies only when the subject changes.
        if (!Settings.OutgoingMailSubject.Equals(value))
        {
          Settings.OutgoingMailSubject = value;
          OnPropertyChanged("OutgoingMailSubject");
        }
      }
    }

    public ReplyMsgHandling ReplyMessageHandling
    {
      get { return Settings.ReplyMessageHandling; }
      set
      {
        if (Settings.ReplyMessageHandling != value)
        {
          Settings.ReplyMessageHandling = value;
          OnPropertyChanged("ReplyMessageHandling");
          // ContentVisibility derives from this value.
          OnPropertyChanged("ContentVisibility");
        }
      }
    }

    private DelegateCommand _browseBodyFilePathCommand;
    public DelegateCommand BrowseBodyFilePathCommand
    {
      get
      {
        // The command is created once, on first read, and can always execute.
        return _browseBodyFilePathCommand ?? (_browseBodyFilePathCommand = new DelegateCommand(p => { BrowseBodyFilePath(); },
                                                                                p => { return true; }));
      }
    }

    private void BrowseBodyFilePath()
    {
      BrowseHandler browseHandler = new BrowseHandler()
                                      {
                                        DefaultExtension = ".html",
                                        DefaultFilter = "Html Files (.htm .html)|*.htm;*.html"
                                      };
      // The dialog opens in the folder of the current body path when that folder exists; otherwise
      // the handler keeps its default starting folder.
      if (!string.IsNullOrWhiteSpace(OutgoingMailBody) && Directory.Exists(Path.GetDirectoryName(OutgoingMailBody)))
      {
        browseHandler.InitialDirectory = Path.GetDirectoryName(OutgoingMailBody);
      }
      if (browseHandler.OpenFileDialog())
      {
        // The body changes only when the dialog is confirmed.
        OutgoingMailBody = browseHandler.SelectedLocation;
      }
    }

    public bool AddReplyBodyToFlow
    {
      get { return Settings.AddReplyBodyToFlow; }
      set
      {
        // Both reply flags skip the write and the notification when the value is unchanged.
        if (Settings.AddReplyBodyToFlow != value)
        {
          Settings.AddReplyBodyToFlow = value;
          OnPropertyChanged("AddReplyBodyToFlow");
        }
      }
    }

    public bool AddReplyMsgToFlow
    {
      get { return Settings.AddReplyMsgToFlow; }
      set
      {
        if (Settings.AddReplyMsgToFlow != value)
        {
          Settings.AddReplyMsgToFlow = value;
          OnPropertyChanged("AddReplyMsgToFlow");
        }
      }
    }

    public ProfileStringSelectViewModel OutgoingMailSettingsVm
    {
      get
      {
        return _outgoingMailSettingsVm;
      }
      set
      {
        _outgoingMailSettingsVm = value;
        OnPropertyChanged("OutgoingMailSettingsVm");
      }
    }

    /// <summary>
    /// Each list gives value and description pairs from EnumHelper for one enum.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> MessageFieldsList => EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportMessageArchive>();

    public IEnumerable<KeyValuePair<string, string>> ErrorFieldsList => EnumHelper.GetAllValuesAndDescriptions<CEFieldsError>();

    public IEnumerable<KeyValuePair<string, string>> ReplyMessageHandlingList => EnumHelper.GetAllValuesAndDescriptions<ReplyMsgHandling>();

    public IEnumerable<KeyValuePair<string, string>> BodyTypesList => EnumHelper.GetAllValuesAndDescriptions<NotificationBodyType>();

    public override void ComposeContextMenu()
    {
      // The first flag is true when the profile's exact type is the base EmailNotificationSettings
      // or one of the three Error subtypes. For a node without a parent the base type is excluded.
      // Because these are exact type checks, any further subclass gets false.
      if (Parent != null)
        ComposeContextMenuFields(SelectedProfile.GetType() == typeof(EmailNotificationSettings) ||
                                 SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOther) ||
                                 SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOriginator) ||
                                 SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorForward), false);
      else
        ComposeContextMenuFields(SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOther) ||
                                 SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOriginator) ||
                                 SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorForward), false);

    }
  }
}
