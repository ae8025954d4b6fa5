/*
 * Presents one DocReviewField as an item in a tree, together with the DocReviewSettings that hold
 * its type groups. Most properties read from and write to the wrapped field and raise a change
 * notice only when the value actually differs. IsApplicable is the exception: it lives only in
 * this view model. GroupDisplayName resolves the field's group from the settings, and LocatorsList
 * builds the choices that a view can offer for SelectedLocator.
 */
using System.Linq;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels
{
    public class DocReviewFieldViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Backs IsApplicable only; it is never written to Field, so each new instance starts at
        /// false.
        /// </summary>
        private bool _isApplicable;

        /// <summary>
        /// field must not be null, because Name and every property that passes through to the field
        /// read it.
        /// </summary>
        public DocReviewFieldViewModel(DocReviewField field, DocReviewSettings settings, TreeViewItemViewModel parent) : base(parent, false)
        {
            Field = field;
            Settings = settings;
        }

        public DocReviewField Field { get; set; }
        public DocReviewSettings Settings { get; set; }

        public override string Name
        {
            get { return Field.Name; }
        }

        public string GroupDisplayName
        {
            get
            {
                // A group matches when its Id equals the field's GroupId or its
                // ClassificationSettingsId equals the field's ClassificationSettingsId, and the
                // first match wins. Both searches use the same test, so they find the same group:
                // a group with DisplayName null and Name "Invoices" yields "Invoices", and no
                // matching group yields "".
                return (Settings.TypeGroups.FirstOrDefault(p =>
                           p.Id == Field.GroupId || p.ClassificationSettingsId == Field.ClassificationSettingsId)?.DisplayName ??
                       Settings.TypeGroups.FirstOrDefault(p =>
                           p.Id == Field.GroupId || p.ClassificationSettingsId == Field.ClassificationSettingsId)
                           ?.Name) ?? "";
            }
        }

        public bool IsConfirm
        {
            get => Field.IsConfirm;
            set
            {
                // Comparing first keeps a binding that writes back the current value from raising
                // PropertyChanged. The properties below follow the same pattern.
                if (Field.IsConfirm != value)
                {
                    Field.IsConfirm = value;
                    OnPropertyChanged(nameof(IsConfirm));
                }
            }
        }

        public bool IsAssignable
        {
            get => Field.IsAssignable;
            set
            {
                if (Field.IsAssignable != value)
                {
                    Field.IsAssignable = value;
                    OnPropertyChanged(nameof(IsAssignable));
                }
            }
        }

        public bool IsConfirmUntrained
        {
            get => Field.IsConfirmUntrained;
            set
            {
                if (Field.IsConfirmUntrained != value)
                {
                    Field.IsConfirmUntrained = value;
                    OnPropertyChanged(nameof(IsConfirmUntrained));
                }
            }
        }

        public int MinConfidence
        {
            get => Field.MinConfidence;
            set
            {
                // Any int is stored as given; no range is enforced here.
                if (Field.MinConfidence != value)
                {
                    Field.MinConfidence = value;
                    OnPropertyChanged(nameof(MinConfidence));
                }
            }
        }

        public int MinPages
        {
            get => Field.MinPages;
            set
            {
                // MinPages and MaxPages are stored independently, and no ordering between them is
                // checked here.
                if (Field.MinPages != value)
                {
                    Field.MinPages = value;
                    OnPropertyChanged(nameof(MinPages));
                }
            }
        }

        public int MaxPages
        {
            get => Field.MaxPages;
            set
            {
                if (Field.MaxPages != value)
                {
                    Field.MaxPages = value;
                    OnPropertyChanged(nameof(MaxPages));
                }
            }
        }

        public bool IsLockTraining
        {
            get => Field.IsLockTraining;
            set
            {
                if (Field.IsLockTraining != value)
                {
                    Field.IsLockTraining = value;
                    OnPropertyChanged(nameof(IsLockTraining));
                }
            }
        }

        public bool IsTrainAlways
        {
            get => Field.IsTrainAlways;
            set
            {
                if (Field.IsTrainAlways != value)
                {
                    Field.IsTrainAlways = value;
                    OnPropertyChanged(nameof(IsTrainAlways));
                }
            }
        }

        public bool IsApplicable
        {
            get => _isApplicable;
            set
            {
                if (_isApplicable != value)
                {
                    _isApplicable = value;
                    OnPropertyChanged(nameof(IsApplicable));
                }
            }
        }

        public BaseLocator SelectedLocator
        {
            // The as-cast yields null when the locator is not a BaseLocator.
            get => Field.Locator as BaseLocator;
            set
            {
                if (Field.Locator != value)
                {
                    Field.Locator = value;
                    OnPropertyChanged(nameof(SelectedLocator));
                }
            }
        }

        public System.Collections.Generic.List<BaseLocator> LocatorsList
        {
            get
            {
                // A new list is built on every read by joining both locator collections and
                // sorting them by Name.
                var ret = LocatorsCollection.ClassLocators.Concat(LocatorsCollection.OnnxClassifierLocators)
                    .OrderBy(p => p.Name).ToList();
                // The extra entry with an empty Guid id goes in after sorting, so it always comes
                // first.
                ret.Insert(0, new ClassLocator() { Id = System.Guid.Empty });
                return ret;
            }
        }
    }
}
