/*
 * View model for a registration-type zone locator field. The constructor marks the field as a
 * registration field, keeps the mark view model it is given and builds an OCR zone settings
 * selector bound to the field's OcrZoneSettings. Pattern reads and writes the underlying field
 * directly. ResetPositionCommand calls ResetPosition, which asks a ZoneEngineAbbyy to find the
 * registration point on CurrentImage and moves the mark there when one is found. The outcome, or
 * any exception, is reported through popups.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorZoneRegFieldViewModel : LocatorZoneItemViewModel
{
    private ProfileStringSelectViewModel _recognitionSettingsVm;
    private DelegateCommand _resetPositionCommand;

    public LocatorZoneRegFieldViewModel(int imgWidth, int imgHeight, IZoneLocatorRegField field, List<IZoneLocatorItem> fields, string currentImage, LocatorZoneRegFieldMarkViewModel markVm, ZoneLocatorTemplateDialogViewModel parent)
        : base(imgWidth, imgHeight, field, fields, currentImage, parent)
    {
        Type = ZoneLocatorFieldTypes.Registration;
        MarkVm = markVm;
        // The settings object must be a ZoneLocatorRegField here, because the as-cast yields null
        // for any other type and reading OcrZoneSettings from null throws in the constructor.
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", ProfilesCollection.OcrZoneSettingsProfiles, (Field as ZoneLocatorRegField).OcrZoneSettings, typeof(Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrZoneSettingsViewModels.OcrZoneSettingsViewModel), Field, this);
    }

    /// <summary>
    /// Re-cast from the base Settings on every read, so this is null when Settings does not
    /// implement IZoneLocatorRegField.
    /// </summary>
    public IZoneLocatorRegField Field => Settings as IZoneLocatorRegField;

    public LocatorZoneRegFieldMarkViewModel MarkVm { get; set; }

    public string Pattern
    {
        get => Field.Pattern;
        set
        {
            // A null stored pattern never matches, so it is always overwritten and notified, even
            // when the new value is also null.
            if (Field.Pattern != null && Field.Pattern.Equals(value)) return;
            Field.Pattern = value;
            OnPropertyChanged();
        }
    }

    public ProfileStringSelectViewModel RecognitionSettingsVm
    {
        get => _recognitionSettingsVm;
        set
        {
            if (ReferenceEquals(_recognitionSettingsVm, value)) return;
            _recognitionSettingsVm = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Created on first read and reused afterwards; the can-execute delegate returns true, so the
    /// command is always enabled.
    /// </summary>
    public DelegateCommand ResetPositionCommand => _resetPositionCommand ??= new DelegateCommand(
        _ =>
        {
            ResetPosition();
            return;
        },
        _ => true);

    private void ResetPosition()
    {
        var cancelSource = new CancellationTokenSource();

        try
        {
            // Progress reports are routed to SendMessage, which has an empty body and so discards
            // them.
            var progress = new ConsoleProgress<ProgressMessage>(SendMessage);

            var zoneEngine = new ZoneEngineAbbyy(progress, 0, cancelSource.Token);

            // The result is a tuple; a null pointF means no registration point was found, and
            // message carries the engine's text for the popups in either case.
            var result = zoneEngine.GetRegistrationPointPosition(CurrentImage, Field);

            if (result.pointF != null)
            {
                // The mark's XPerc and YPerc are overwritten with the located point's LocX and
                // LocY exactly as the engine returns them.
                MarkVm.XPerc = result.pointF.LocX;
                MarkVm.YPerc = result.pointF.LocY;

                MessageHandler.SendPopupMessage(Properties.Resources.Message_RegistrationFound_Title, Properties.Resources.Message_RegistrationFound + result.message);
            }
            else
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_RegistrationNotFound_Title, Properties.Resources.Message_RegistrationNotFound + result.message);
            }
        }
        catch (Exception e)
        {
            // Any failure, including one while constructing the engine, ends here as an error
            // popup with the exception message appended and is not rethrown.
            MessageHandler.SendPopupError(Properties.Resources.Message_Error_RegistrationFailed_Title, Properties.Resources.Message_Error_RegistrationFailed + e.Message);
        }
    }

    /// <summary>
    /// Empty progress sink.
    /// </summary>
    private void SendMessage(ProgressMessage data)
    {
    }
}
