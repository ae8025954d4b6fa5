/*
 * Tree node for one PDF export type's settings. It exposes the export type and PDF compliance
 * format as write-through properties on PdfExportTypeSettings, offers the compliance enum values
 * for a selector, and builds an OCR settings profile selector. Subclasses narrow the settings type
 * through their own Settings property.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels;

public class PdfExportTypeBaseViewModel : TreeViewItemViewModel
{
    private ProfileStringSelectViewModel _recognitionSettingsVm;

    public PdfExportTypeBaseViewModel(PdfExportTypeSettings settings, TreeViewItemViewModel parent)
        : base(parent, false)
    {
        // Must be assigned before the selector below is built and before any property is read,
        // since every getter dereferences BaseSettings.
        BaseSettings = settings;

        // The OCR selector takes its candidates from OcrSettingsProfiles and its current selection
        // from settings.OcrSettings.
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings",
            ProfilesCollection.OcrSettingsProfiles, settings.OcrSettings, typeof(OcrSettingsViewModel), settings, this);
    }

    public PdfExportTypes PdfExportType
    {
        get => BaseSettings.PdfExportType;
        set
        {
            BaseSettings.PdfExportType = value;
            OnPropertyChanged("PdfExportType");
        }
    }

    public PdfExportTypeSettings BaseSettings { get; set; }

    public ProfileStringSelectViewModel RecognitionSettingsVm
    {
        get => _recognitionSettingsVm;
        set
        {
            // Notifies only when a different selector instance is assigned.
            if (_recognitionSettingsVm != value)
            {
                _recognitionSettingsVm = value;
                OnPropertyChanged("RecognitionSettingsVm");
            }
        }
    }

    public PdfComplianceFormats PdfComplianceFormat
    {
        get => BaseSettings.PdfComplianceFormat;
        set
        {
            BaseSettings.PdfComplianceFormat = value;
            OnPropertyChanged("PdfComplianceFormat");
        }
    }

    /// <summary>
    /// Re-created on every read as value and description string pairs from the PdfComplianceFormats
    /// enum.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> PdfComplianceFormatsList =>
        EnumHelper.GetAllValuesAndDescriptions<PdfComplianceFormats>();
}
