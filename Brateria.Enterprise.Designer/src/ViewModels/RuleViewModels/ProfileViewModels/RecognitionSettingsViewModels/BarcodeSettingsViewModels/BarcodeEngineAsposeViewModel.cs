/*
 * Supplies the view model for the Aspose barcode engine, which adds nothing to the shared base
 * except its engine type.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.UI.Gui;


namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels
{
    public class BarcodeEngineAsposeViewModel : BarcodeEngineBaseViewModel
    {
        public BarcodeEngineAsposeViewModel(BarcodeEngineAsposeSettings selectedEngine, TreeViewItemViewModel parent) :
            base(selectedEngine, parent)
        {
        }

        /// <summary>
        /// Matches the branch in BarcodeSettingsViewModel.RefreshEngine that creates this view
        /// model.
        /// </summary>
        public override BarcodeEngineTypes EngineType
        {
            get
            {
                return BarcodeEngineTypes.AsposeBarCodeReader;
            }
        }
    }
}
