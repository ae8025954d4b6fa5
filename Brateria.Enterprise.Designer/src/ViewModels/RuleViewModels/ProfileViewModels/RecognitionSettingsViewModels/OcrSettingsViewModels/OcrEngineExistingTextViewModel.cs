using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels
{
    /// <summary>
    /// View model for the ExistingText engine. The constructor takes OcrEngineExistingTextSettings,
    /// which keeps the cast in EngineSettings valid.
    /// </summary>
    public class OcrEngineExistingTextViewModel : OcrEngineBaseViewModel
    {
        public OcrEngineExistingTextViewModel(OcrEngineExistingTextSettings selectedEngine, TreeViewItemViewModel parent) : base(selectedEngine, parent) { }

        /// <summary>
        /// The ocr engine this view model represents
        /// </summary>
        public override OcrEngineTypes OcrEngineType => OcrEngineTypes.ExistingText;

        /// <summary>
        /// Gets or sets the EngineSettings
        /// </summary>
        public OcrEngineExistingTextSettings EngineSettings
        {
            // This is a hard cast. It throws InvalidCastException if Settings has been set to
            // another engine type.
            get { return (OcrEngineExistingTextSettings)Settings; }
            // Assigning through Settings raises both "Settings" and "EngineSettings".
            set { Settings = value; OnPropertyChanged("EngineSettings"); }
        }

        /// <summary>
        /// Gets or sets whether the recognition amount will be optimized.
        /// By default, the engine will use a internal table to improve the recognition of valid monetary representation.
        /// This parameter allows you to disable this feature
        /// </summary>
        public bool OptimizeAmounts
        {
            get { return EngineSettings.OptimizeAmounts; }
            set { EngineSettings.OptimizeAmounts = value; OnPropertyChanged("OptimizeAmounts"); }
        }

        /// <summary>
        /// Gets or sets whether the engine will ignore the separators between groups of numbers when optimizing the recognition of monetary amounts
        /// </summary>
        public bool IgnoreSeparators
        {
            get { return EngineSettings.IgnoreSeparators; }
            set { EngineSettings.IgnoreSeparators = value; OnPropertyChanged("IgnoreSeparators"); }
        }
    }
}
