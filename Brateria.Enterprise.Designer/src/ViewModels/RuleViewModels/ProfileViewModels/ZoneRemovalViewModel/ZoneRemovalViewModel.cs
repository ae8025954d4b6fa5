/*
 * Edits a ZoneRemovalSettings profile through properties that write straight to the settings cast
 * from SelectedProfile. The visibility properties decide which options the view shows, based on
 * the type of the parent tree node and the chosen removal mode. Changing the mode re-raises the
 * mode-dependent visibilities so the view updates. The colour and mode choices come from
 * EnumHelper's value and description pairs.
 */
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneRemovalViewModel
{
  public class ZoneRemovalViewModel : SettingsProfileViewModel
  {
    #region Constructors
    public ZoneRemovalViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
      : base(selectedProfile, parent)
    {
    }
    #endregion

    #region Properties

    /// <summary>
    /// Casts SelectedProfile on every access, so a profile of another type throws
    /// InvalidCastException here and in every property below.
    /// </summary>
    public ZoneRemovalSettings Settings
    {
      get { return (ZoneRemovalSettings)SelectedProfile; }
      set
      {
        SelectedProfile = value;
        OnPropertyChanged("Settings");
      }
    }


    /// <summary>
    /// Stored as given; no range check is made here.
    /// </summary>
    public int MaxDegreeOfParallelism
    {
      get { return Settings.MaxDegreeOfParallelism; }
      set
      {
        Settings.MaxDegreeOfParallelism = value;
        OnPropertyChanged("MaxDegreeOfParallelism");
      }
    }

    /// <summary>
    /// Raises notifications for the four visibilities that read the mode. ExtendedPropsVisibility
    /// and ExtendedPropsAnnotationBorderVisibility depend only on Parent, so they are not
    /// refreshed, and any new mode-dependent visibility must be added to this list.
    /// </summary>
    public ZoneRemovalModes ZoneRemovalMode
    {
      get { return Settings.ZoneRemovalMode; }
      set
      {
        Settings.ZoneRemovalMode = value;
        OnPropertyChanged("ZoneRemovalMode");
        OnPropertyChanged("ExtendedPropsFillVisibility");
        OnPropertyChanged("ExtendedPropsAnnotationTextVisibility");
        OnPropertyChanged("ExtendedPropsAnnotationBorderVisibility");
        OnPropertyChanged("AdditionalRemovalsVisibility");
      }
    }


    /// <summary>
    /// Hidden under a ProfileStringSelectViewModel parent and shown under any other parent.
    /// </summary>
    public Visibility ExtendedPropsVisibility
    {
      get
      {
        return Parent is ProfileStringSelectViewModel
          ? Visibility.Collapsed
          : Visibility.Visible;
      }
    }


    /// <summary>
    /// Collapsed only when the parent is a BaseProfileSelectViewModel and the mode is neither
    /// AnnotationsOnlyLegacy nor FullRedaction. For example, FullRedaction under such a parent
    /// gives Visible, while MarkOnlyLegacy gives Collapsed.
    /// </summary>
    public Visibility ExtendedPropsFillVisibility
    {
      get
      {
        return Parent is BaseProfileSelectViewModel &&
               ZoneRemovalMode != ZoneRemovalModes.AnnotationsOnlyLegacy && ZoneRemovalMode != ZoneRemovalModes.AnnotationsOnlyLegacy &&
               ZoneRemovalMode != ZoneRemovalModes.FullRedaction
          ? Visibility.Collapsed
          : Visibility.Visible;
      }
    }


    /// <summary>
    /// Shown only in FullRedaction mode.
    /// </summary>
    public Visibility AdditionalRemovalsVisibility
    {
      get
      {
        return ZoneRemovalMode != ZoneRemovalModes.FullRedaction
          ? Visibility.Collapsed
          : Visibility.Visible;
      }
    }



    /// <summary>
    /// Hidden under a string-select parent, or in MarkOnlyLegacy mode under any parent.
    /// </summary>
    public Visibility ExtendedPropsAnnotationTextVisibility
    {
      get
      {
        return Parent is ProfileStringSelectViewModel || ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy
          ? Visibility.Collapsed
          : Visibility.Visible;
      }
    }


    public Visibility ExtendedPropsAnnotationBorderVisibility
    {
      get
      {
        return Parent is ProfileStringSelectViewModel
          ? Visibility.Collapsed
          : Visibility.Visible;
      }
    }


    public bool IsExtendedProps
    {
      get { return Parent is BaseProfileSelectViewModel; }
    }



    /// <summary>
    /// Drops the entry whose key equals the enum name "None", so the fill colour cannot be set to
    /// none, while the border list below keeps it.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ZoneRemovalColorsList
    {
      get { return EnumHelper.GetAllValuesAndDescriptions<ZoneRemovalColors>().Where(p => !p.Key.Equals(nameof(ZoneRemovalColors.None))); }
    }


    public IEnumerable<KeyValuePair<string, string>> ZoneRemovalColorsBorderList
    {
      get { return EnumHelper.GetAllValuesAndDescriptions<ZoneRemovalColors>(); }
    }


    public IEnumerable<KeyValuePair<string, string>> ZoneRemovalModesList
    {
      get { return EnumHelper.GetAllValuesAndDescriptions<ZoneRemovalModes>(); }
    }


    /// <summary>
    /// The colour setters notify on every set, even when the value is unchanged.
    /// </summary>
    public ZoneRemovalColors BorderColor
    {
      get { return Settings.BorderColor; }
      set
      {
        Settings.BorderColor = value;
        OnPropertyChanged("BorderColor");
      }
    }


    public ZoneRemovalColors FillColor
    {
      get { return Settings.FillColor; }
      set
      {
        Settings.FillColor = value;
        OnPropertyChanged("FillColor");
      }
    }


    public ZoneRemovalColors TextColor
    {
      get { return Settings.TextColor; }
      set
      {
        Settings.TextColor = value;
        OnPropertyChanged("TextColor");
      }
    }

    public string RefusalGroundPrefix
    {
      get { return Settings.RefusalGroundPrefix; }
      set
      {
        Settings.RefusalGroundPrefix = value;
        OnPropertyChanged("RefusalGroundPrefix");
      }
    }
    #endregion
  }
}
