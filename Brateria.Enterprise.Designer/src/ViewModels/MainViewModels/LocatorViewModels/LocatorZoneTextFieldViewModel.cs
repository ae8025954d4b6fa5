/*
 * View model for a text-type zone locator field. It exposes DefaultValue and CellCount of the
 * underlying ZoneLocatorTextField as bindable properties and an OCR zone settings selector.
 * Changing DefaultValue writes the value to every text field selected in the parent dialog and to
 * this one. ShowTestResult shows a popup with the first result's value and a per-character
 * confidence pattern.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorZoneTextFieldViewModel : LocatorZoneItemViewModel
{
    private ProfileStringSelectViewModel _recognitionSettingsVmOcrZone;
    private ProfileStringSelectViewModel _recognitionSettingsVmIcr;

    public LocatorZoneTextFieldViewModel(int imgWidth, int imgHeight, IZoneLocatorItem field, List<IZoneLocatorItem> fields, string srcFile, ZoneLocatorTemplateDialogViewModel parent)
        : base(imgWidth, imgHeight, field, fields, srcFile, parent)
    {
        Type = ZoneLocatorFieldTypes.Text;
        // Field is the concrete ZoneLocatorTextField, so the item passed in must be one; otherwise
        // Field is null and this line throws.
        RecognitionSettingsVmOcrZone = new ProfileStringSelectViewModel("Ocr Settings", ProfilesCollection.OcrZoneSettingsProfiles, Field.OcrZoneSettings, typeof(Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrZoneSettingsViewModels.OcrZoneSettingsViewModel), Field, this);
    }

    public ZoneLocatorTextField Field => Settings as ZoneLocatorTextField;

    public string DefaultValue
    {
        get => Field.DefaultValue;
        set
        {
            // Union adds this view model when it is not among the parent's selected items and
            // drops duplicates by default equality, so each text field is updated once.
            foreach (var item in parent.SelectedItems.Where(p => p is LocatorZoneTextFieldViewModel).Cast<LocatorZoneTextFieldViewModel>().Union(new[] { this }))
            {
                // Items already holding the value are skipped; an item whose stored default is
                // null is always written.
                if (item.Field.DefaultValue != null && item.Field.DefaultValue.Equals(value)) continue;
                item.Field.DefaultValue = value;
                // Called on each item from inside this setter, so every updated view model raises
                // its own DefaultValue change.
                item.OnPropertyChanged();
            }
        }
    }

    public int CellCount
    {
        get => Field.CellCount;
        set
        {
            if (Field.CellCount == value) return;
            Field.CellCount = value;
            OnPropertyChanged();
        }
    }

    public ProfileStringSelectViewModel RecognitionSettingsVmOcrZone
    {
        get => _recognitionSettingsVmOcrZone;
        set
        {
            if (ReferenceEquals(_recognitionSettingsVmOcrZone, value)) return;
            _recognitionSettingsVmOcrZone = value;
            OnPropertyChanged();
        }
    }

    public ProfileStringSelectViewModel RecognitionSettingsVmIcr
    {
        get => _recognitionSettingsVmIcr;
        set
        {
            if (ReferenceEquals(_recognitionSettingsVmIcr, value)) return;
            _recognitionSettingsVmIcr = value;
            OnPropertyChanged();
        }
    }

    protected override void ShowTestResult()
    {
        // Uses the first entry of Results[0], which must not be empty. For each word it writes 1
        // for a non-suspicious character and 0 for a suspicious one, then joins the words with
        // spaces. For example, words "AB" and "C" with only B suspicious give "10 1".
        MessageHandler.SendPopupMessage(Properties.Resources.Message_TextZoneTest_Title, string.Format(Properties.Resources.Message_TextZoneConfidence, Settings.Results[0].First().Value, string.Join(" ", Settings.Results[0].First().Line.Words.Select(p => string.Join("", p.Chars.Select(q => !q.IsSuspicious ? 1 : 0))))));
    }
}
