/*
 * Exposes a signature locator's settings to the designer UI as bindable properties, and raises a
 * change notification when a value is written. Every property reads and writes straight through
 * the Settings cast of the locator, so the locator passed to the constructor must be a
 * SignatureLocator. Choosing the model type switches which group of inputs is visible, the local
 * ONNX inputs or the external service inputs. The browse command opens a file dialog filtered to
 * .onnx files and stores the chosen file through ModelPath, so bound views refresh.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class SignatureLocatorViewModel : BaseLocatorViewModel
    {
        /// <summary>
        /// Created on first read of BrowseModelPathCommand and reused after that.
        /// </summary>
        private Telerik.Windows.Controls.DelegateCommand _browseModelPathCommand;

        public SignatureLocatorViewModel(BaseLocator locator)
            : base(locator)
        {
        }

        /// <summary>
        /// The "as" cast yields null when the locator is another type, and every getter below would
        /// then throw.
        /// </summary>
        public SignatureLocator Settings => Locator as SignatureLocator;

        public SignatureLocator.SignatureModelTypes SignatureModelType
        {
            get => Settings.SignatureModelType;
            // Both visibility properties are computed from this value, so their notifications are
            // raised here too; without them the panels would not switch when the type changes.
            set
            {
                if (Settings.SignatureModelType != value)
                {
                    Settings.SignatureModelType = value;
                    OnPropertyChanged(nameof(SignatureModelType));
                    OnPropertyChanged(nameof(ExternalPythonVisibility));
                    OnPropertyChanged(nameof(LocalOnnxVisibility));
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SignatureModelTypesList => EnumHelper.GetAllValuesAndDescriptions<SignatureLocator.SignatureModelTypes>();

        /// <summary>
        /// Any type other than LocalOnnx counts as external, so this and LocalOnnxVisibility are
        /// always opposite.
        /// </summary>
        public Visibility ExternalPythonVisibility => SignatureModelType == SignatureLocator.SignatureModelTypes.LocalOnnx ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LocalOnnxVisibility => SignatureModelType == SignatureLocator.SignatureModelTypes.LocalOnnx ? Visibility.Visible : Visibility.Collapsed;

        public string ModelPath
        {
            get => Settings.ModelPath;
            set
            {
                if (Settings.ModelPath != value)
                {
                    Settings.ModelPath = value;
                    OnPropertyChanged(nameof(ModelPath));
                }
            }
        }

        public SignatureOnnxModelFamilies OnnxModelFamily
        {
            get => Settings.OnnxModelFamily;
            // Unlike the guarded setters, this one notifies even when the value is unchanged.
            set
            {
                Settings.OnnxModelFamily = value;
                OnPropertyChanged(nameof(OnnxModelFamily));
            }
        }

        public IEnumerable<KeyValuePair<string, string>> OnnxModelFamiliesList => EnumHelper.GetAllValuesAndDescriptions<SignatureOnnxModelFamilies>();

        public string HostAddress
        {
            get => Settings.HostAddress;
            set
            {
                if (Settings.HostAddress != value)
                {
                    Settings.HostAddress = value;
                    OnPropertyChanged(nameof(HostAddress));
                }
            }
        }

        public int MaxTimeOut
        {
            get => Settings.MaxTimeOut;
            set
            {
                if (Settings.MaxTimeOut != value)
                {
                    Settings.MaxTimeOut = value;
                    OnPropertyChanged(nameof(MaxTimeOut));
                }
            }
        }

        public int TimeToLive
        {
            get => Settings.TimeToLive;
            set
            {
                // A zero is replaced by the fixed default and always notifies, so a bound field
                // that was cleared to 0 shows the stored value instead of 0.
                if (value == 0)
                {
                    Settings.TimeToLive = 1800000;
                    OnPropertyChanged(nameof(TimeToLive));
                }
                else if (Settings.TimeToLive != value)
                {
                    Settings.TimeToLive = value;
                    OnPropertyChanged(nameof(TimeToLive));
                }
            }
        }

        public double ConfidenceLevel
        {
            get => Settings.ConfidenceLevel;
            // Clamps to the range 0 to 1, for example 1.5 stores 1 and -0.2 stores 0.
            set
            {
                if (value > 1)
                {
                    Settings.ConfidenceLevel = 1;
                }
                else if (value < 0)
                {
                    Settings.ConfidenceLevel = 0;
                }
                else
                {
                    Settings.ConfidenceLevel = value;
                }
                // Raised even when the value was clamped, so the bound control re-reads and shows
                // the stored value rather than what was typed.
                OnPropertyChanged(nameof(ConfidenceLevel));
            }
        }

        public int RenderDpi
        {
            get => Settings.RenderDpi;
            set
            {
                Settings.RenderDpi = value;
                OnPropertyChanged(nameof(RenderDpi));
            }
        }

        public bool UseTiling
        {
            get => Settings.UseTiling;
            set
            {
                Settings.UseTiling = value;
                OnPropertyChanged(nameof(UseTiling));
            }
        }

        public int TileSize
        {
            get => Settings.TileSize;
            set
            {
                Settings.TileSize = value;
                OnPropertyChanged(nameof(TileSize));
            }
        }

        public double TileOverlap
        {
            get => Settings.TileOverlap;
            set
            {
                Settings.TileOverlap = value;
                OnPropertyChanged(nameof(TileOverlap));
            }
        }

        public double NmsIouThreshold
        {
            get => Settings.NmsIouThreshold;
            set
            {
                Settings.NmsIouThreshold = value;
                OnPropertyChanged(nameof(NmsIouThreshold));
            }
        }

        public double PaddingMillimeters
        {
            get => Settings.PaddingMillimeters;
            set
            {
                Settings.PaddingMillimeters = value;
                OnPropertyChanged(nameof(PaddingMillimeters));
            }
        }


        public Telerik.Windows.Controls.DelegateCommand BrowseModelPathCommand
        {
            get
            {
                if (_browseModelPathCommand == null)
                {
                    // The second delegate always returns true, so the command can always run.
                    _browseModelPathCommand = new Telerik.Windows.Controls.DelegateCommand(
                        p =>
                        {
                            BrowseModelPath();
                        },
                        p =>
                        {
                            return true;
                        }
                    );
                }
                return _browseModelPathCommand;
            }
        }

        private void BrowseModelPath()
        {
            var browse = new BrowseHandler();

            // The dialog starts in the folder of the current model only when a path is set and
            // that folder exists; otherwise the handler's default folder is used.
            if (!string.IsNullOrWhiteSpace(ModelPath) && Directory.Exists(Path.GetDirectoryName(ModelPath))) 
            {
                browse.InitialDirectory = Path.GetDirectoryName(ModelPath);
            }
            browse.DefaultExtension = ".onnx";
            browse.DefaultFilter = "ONNX Models (.onnx)|*.onnx";
            if (browse.OpenFileDialog())
            {
                // Assigned through the property rather than Settings so the path field in the view
                // is updated.
                ModelPath = browse.SelectedLocation;
            }
        }
    }
}
