/*
 * Binds the blank-page removal settings of a page-removal activity type to editable properties.
 * Each property reads and writes a field of Settings.BlankPageRemoval and raises a change
 * notification under its own name. The three detection limits (black percentage, letters and text
 * objects) share one encoding in the stored value: -1 means the check is off, and zero or more is
 * the limit. Each limit is therefore shown as an on/off flag plus a clamped number over the same
 * field. A nested selector view model handles the choice of the advanced image-cleanup profile.
 */
using System;
using Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels
{
    public class PageRemovalTypeBlankPageViewModel : ActivityProcessTypeFixedViewModel
    {
        private ProfileStringSelectViewModel _imageCleanupSettingsVm;

        public PageRemovalTypeBlankPageViewModel(TreeViewItemViewModel parent, ActivityProcessType type) : base(
            parent, type)
        {
            // The cast yields null for any type that is not a PageRemovalTypeBlankPage, and the
            // next line dereferences Settings, so the constructor needs that exact settings type.
            Settings = type as PageRemovalTypeBlankPage;
            // The selector gets the current advanced cleanup settings and the BlankPageRemoval
            // object that holds them, with this view model as its parent.
            ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title,ProfilesCollection.ImageCleanupAdvancedSettingsProfiles,Settings.BlankPageRemoval.ImageCleanupAdvancedSettings,typeof(ImageCleanupAdvancedSettingsViewModel),Settings.BlankPageRemoval, this);
        }

        public PageRemovalTypeBlankPage Settings { get; set; }

        /// <summary>
        /// Exposed as CheckEvenPagesOnly but stored in CheckBackPagesOnly; the binding name and the
        /// stored field name differ.
        /// </summary>
        public bool CheckEvenPagesOnly
        {
            get => Settings.BlankPageRemoval.CheckBackPagesOnly;
            set
            {
                Settings.BlankPageRemoval.CheckBackPagesOnly = value;
                OnPropertyChanged("CheckEvenPagesOnly");
            }
        }

        /// <summary>
        /// The four margins pass straight through with no range check, so any integer is stored as
        /// given.
        /// </summary>
        public int MarginBottom
        {
            get => Settings.BlankPageRemoval.MarginBottom;
            set
            {
                Settings.BlankPageRemoval.MarginBottom = value;
                OnPropertyChanged("MarginBottom");
            }
        }

        public int MarginTop
        {
            get => Settings.BlankPageRemoval.MarginTop;
            set
            {
                Settings.BlankPageRemoval.MarginTop = value;
                OnPropertyChanged("MarginTop");
            }
        }

        public int MarginLeft
        {
            get => Settings.BlankPageRemoval.MarginLeft;
            set
            {
                Settings.BlankPageRemoval.MarginLeft = value;
                OnPropertyChanged("MarginLeft");
            }
        }

        public int MarginRight
        {
            get => Settings.BlankPageRemoval.MarginRight;
            set
            {
                Settings.BlankPageRemoval.MarginRight = value;
                OnPropertyChanged("MarginRight");
            }
        }

        /// <summary>
        /// On when the stored maximum is zero or more. Turning it off writes -1 through
        /// BlankPageDetectionBlackPercMax; turning it on writes 0, so re-enabling starts from zero
        /// rather than from an earlier limit.
        /// </summary>
        public bool BlankPageDetectionBlackPerc
        {
            get => Settings.BlankPageRemoval.MaxBlackPercentage >= 0;
            set
            {
                if (!value)
                {
                    BlankPageDetectionBlackPercMax = -1;
                }
                else
                {
                    BlankPageDetectionBlackPercMax = 0;
                }

                OnPropertyChanged("BlankPageDetectionBlackPerc");
            }
        }

        public int BlankPageDetectionBlackPercMax
        {
            // Clamps the -1 off marker to 0 so bound number fields never show a negative value;
            // the setter stores its value unclamped.
            get => Math.Max(Settings.BlankPageRemoval.MaxBlackPercentage, 0);
            set
            {
                Settings.BlankPageRemoval.MaxBlackPercentage = value;
                OnPropertyChanged("BlankPageDetectionBlackPercMax");
            }
        }

        /// <summary>
        /// Same scheme as BlankPageDetectionBlackPerc, with a starting limit of 2. Example: a
        /// stored -1 reads as false here and as 0 in BlankPageDetectionLettersMax; switching on
        /// stores 2, so both then read true and 2.
        /// </summary>
        public bool BlankPageDetectionLetters
        {
            get => Settings.BlankPageRemoval.MaxAlphabetLetters >= 0;
            set
            {
                if (!value)
                {
                    BlankPageDetectionLettersMax = -1;
                }
                else
                {
                    BlankPageDetectionLettersMax = 2;
                }

                OnPropertyChanged("BlankPageDetectionLetters");
            }
        }

        public int BlankPageDetectionLettersMax
        {
            get => Math.Max(Settings.BlankPageRemoval.MaxAlphabetLetters, 0);
            set
            {
                Settings.BlankPageRemoval.MaxAlphabetLetters = value;
                OnPropertyChanged("BlankPageDetectionLettersMax");
            }
        }

        /// <summary>
        /// Same scheme again, with a starting limit of 20 when switched on.
        /// </summary>
        public bool BlankPageDetectionTextObjects
        {
            get => Settings.BlankPageRemoval.MaxTextObjects >= 0;
            set
            {
                if (!value)
                {
                    BlankPageDetectionTextObjectsMax = -1;
                }
                else
                {
                    BlankPageDetectionTextObjectsMax = 20;
                }

                OnPropertyChanged("BlankPageDetectionTextObjects");
            }
        }

        public int BlankPageDetectionTextObjectsMax
        {
            get => Math.Max(Settings.BlankPageRemoval.MaxTextObjects, 0);
            set
            {
                Settings.BlankPageRemoval.MaxTextObjects = value;
                OnPropertyChanged("BlankPageDetectionTextObjectsMax");
            }
        }

        public ProfileStringSelectViewModel ImageCleanupSettingsVm
        {
            get => _imageCleanupSettingsVm;
            set
            {
                 _imageCleanupSettingsVm=value;
                 OnPropertyChanged("ImageCleanupSettingsVm");
            }
        }
    }
}
