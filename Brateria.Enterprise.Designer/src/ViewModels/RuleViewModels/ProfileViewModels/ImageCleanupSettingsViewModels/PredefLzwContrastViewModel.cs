/*
 * Exposes the contrast, midpoint, compression quality and depth values of an LZW-with-contrast
 * predefined process for binding. Each setter writes straight to the settings object and raises a
 * change for its own property, with no range check.
 */
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels
{
    public class PredefLzwContrastViewModel:PredefProcessViewModel
    {
        #region Constructors 
        /// <summary>
        /// The settings passed in must be a PredefLzwContrast; otherwise Settings is null and every
        /// property below throws when read or set.
        /// </summary>
        public PredefLzwContrastViewModel(PredefinedProcess settings) : base(settings)
        {
            Header = "LZW with contrast Settings";

        }
        #endregion
        #region  Properties
        public PredefLzwContrast Settings
        {
            // Hides the base property with a typed view of the same settings object.
            get { return base.Settings as PredefLzwContrast; }

        }

      

        public int Contrast
        {
            get { return this.Settings.Contrast; }
            set
            {
                this.Settings.Contrast = value;
                OnPropertyChanged("Contrast");
            }
        }

        public int MidPoint
        {
            get { return this.Settings.MidPoint; }
            set
            {
                this.Settings.MidPoint = value;
                OnPropertyChanged("MidPoint");
            }
        }

        public int CompressionQuality
        {
            get { return this.Settings.CompressionQuality; }
            set
            {
                this.Settings.CompressionQuality = value;
                OnPropertyChanged("CompressionQuality");
            }
        }

        public int Depth
        {
            get { return this.Settings.Depth; }
            set
            {
                this.Settings.Depth = value;
                OnPropertyChanged("Depth");
            }
        }
        #endregion

    }//EoC
}
