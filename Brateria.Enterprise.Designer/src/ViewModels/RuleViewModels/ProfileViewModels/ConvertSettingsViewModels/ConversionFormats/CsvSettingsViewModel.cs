/*
 * Exposes CSV conversion settings to the view. The format and separator properties write straight
 * through to the CsvSettings model and raise change notification, and a list of enum values with
 * descriptions feeds the format selector.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;

public class CsvSettingsViewModel : TypeSettingsViewModel
{
    public CsvSettingsViewModel(CsvSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent) { }

    /// <summary>
    /// Null if BaseSettings holds anything other than CsvSettings; the constructor is given a
    /// CsvSettings.
    /// </summary>
    public CsvSettings Settings => BaseSettings as CsvSettings;

    public ExcelConversionFormats ExcelConversionFormat
    {
        get => Settings.ExcelConversionFormat;
        set
        {
            Settings.ExcelConversionFormat = value;
            OnPropertyChanged("ExcelConversionFormat");
        }
    }

    public string ExcelTxtSeparator
    {
        get => Settings.ExcelTxtSeparator;
        set
        {
            Settings.ExcelTxtSeparator = value;
            OnPropertyChanged("ExcelTxtSeparator");
        }
    }

    /// <summary>
    /// Rebuilt on each read from the ExcelConversionFormats enum as value and description string
    /// pairs.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ExcelConversionFormatsList =>
        EnumHelper.GetAllValuesAndDescriptions<ExcelConversionFormats>();
}
