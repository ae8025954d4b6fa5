/*
 * Wraps a ValidationActionButton for the designer tree so that edits to its name, text, icon and
 * action are written straight to the button and announced to bound views. Icon choices are the
 * base names of the PNG files in an icons folder beside the running assembly; that folder is read
 * on first use and the result cached. Action choices come from EnumHelper's value and description
 * pairs for ValidationButtonActions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels
{
  public class ValidationActionButtonViewModel : TreeViewItemViewModel
  {
    #region Fields
    /// <summary>
    /// Cache for IconsList; it stays null until the first read and is never rebuilt afterwards, so
    /// icons added to the folder later appear only in a new instance.
    /// </summary>
    private List<string> _iconsList;
    #endregion

    #region Constructors
    public ValidationActionButtonViewModel(ValidationActionButton button, ValidationSettings settings, TreeViewItemViewModel parent)
      : base(parent, false)
    {
      Button = button;
      Settings = settings;
    }
    #endregion

    #region Properties

    public ValidationActionButton Button { get; set; }
    public ValidationSettings Settings { get; set; }


    /// <summary>
    /// Unlike the other setters, this one raises the change notification on every set, even when
    /// the name is unchanged.
    /// </summary>
    public string ButtonName
    {
      get { return Button.Name; }
      set
      {
        Button.Name = value;
        OnPropertyChanged(nameof(ButtonName));
      }
    }

    public string Text
    {
      get { return Button.Text; }
      set
      {
        if (Button.Text != value)
        {
          Button.Text = value;
          OnPropertyChanged("Text");
        }
      }
    }

    public string ButtonIcon
    {
      // Strips the folder and the extension from the stored icon, e.g. "C:\App\icons\save.png"
      // reads as "save", which is the form IconsList offers.
      get { return Path.GetFileNameWithoutExtension(Button.Icon); }
      set
      {
        if (Button.Icon != value)
        {
          Button.Icon = value;
          OnPropertyChanged("ButtonIcon");
        }
      }

    }

    /// <summary>
    /// Scans only the icons folder itself (the pattern does not recurse) for *.png entries;
    /// DirectoryInfo throws if the folder does not exist.
    /// </summary>
    public List<string> IconsList
    {
      get
      {
        if (_iconsList == null)
        {
          _iconsList = new List<string>();

          var dir = GetIconsDirectory();
          var dirInfo = new DirectoryInfo(dir);
          var files = dirInfo.GetFileSystemInfos("*.png");
          foreach (var file in files)
          {
            Name = Path.GetFileNameWithoutExtension(file.Name);
            _iconsList.Add(Name);
          }
        }
        return _iconsList;
      }
    }

    public ValidationButtonActions Action
    {
      get { return Button.Action; }
      set
      {
        if (Button.Action != value)
        {
          Button.Action = value;
          OnPropertyChanged("Action");
        }
      }
    }

    /// <summary>
    /// One key and description pair per ValidationButtonActions value, rebuilt on each read.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ActionsList => EnumHelper.GetAllValuesAndDescriptions<ValidationButtonActions>();
    #endregion

    /// <summary>
    /// Assembly.Location is a plain path; UriBuilder turns it into a percent-escaped URI path, so
    /// UnescapeDataString restores characters such as spaces before the folder name "icons" is
    /// joined to the assembly's directory.
    /// </summary>
    private string GetIconsDirectory()
    {
      // Waar staan de iconen?
      string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
      UriBuilder uri = new UriBuilder(location);
      string path = Uri.UnescapeDataString(uri.Path);
      return Path.Combine(Path.GetDirectoryName(path), @"icons");
    }
  }
}
