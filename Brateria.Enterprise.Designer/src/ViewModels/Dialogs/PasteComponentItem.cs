/*
 * Holds one pasted component's conflict state and the user's chosen resolution, and exposes
 * derived labels, grouping and ids for binding in a paste dialog. The constructor picks a default
 * resolution from the conflict status. UpgradeToSameContent can later mark the item as identical
 * and reset the choice to Keep, raising change notifications for the properties that depend on
 * Status. ShowDiffCommand opens a modal window comparing the stored and existing components.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// Represents a single paste-conflict resolution item for one component in a profile.
    /// </summary>
    public class PasteComponentItem : ObservableObjectWithContext
    {
        private RulePasteLogic _pasteLogic;

        public PasteComponentItem(ISettingsObject storedItem, ISettingsObject existingItem, ConflictStatus status, bool defaultDuplicate = false)
        {
            StoredItem = storedItem;
            ExistingItem = existingItem;
            Status = status;
            // Duplicate is chosen when defaultDuplicate is set or the content differs, otherwise
            // Keep; for example SameContent with defaultDuplicate false gives Keep, while
            // WillBeAdded with defaultDuplicate true gives Duplicate.
            _pasteLogic = defaultDuplicate
                ? RulePasteLogic.Duplicate
                : status == ConflictStatus.DifferentContent
                    ? RulePasteLogic.Duplicate
                    : RulePasteLogic.Keep;
        }

        /// <summary>The component as loaded from the stored profile.</summary>
        public ISettingsObject StoredItem { get; }

        /// <summary>The existing component in the open profile (null when new).</summary>
        public ISettingsObject ExistingItem { get; }

        /// <summary>
        /// Null whenever the stored item is not a SettingsProfile.
        /// </summary>
        public SettingsProfile? StoredProfile => StoredItem as SettingsProfile;

        /// <summary>Display name of the component.</summary>
        public string ComponentName => StoredItem.Name;

        /// <summary>Type name of the component.</summary>
        public string ComponentType => StoredItem.GetType().Name;

        /// <summary>Logical group: Workflow, RuleCondition, Profile, Locator, ValidationRule, Formatter, Dataset or Other.</summary>
        public string Group
        {
            get
            {
                var stored = StoredItem;
                // Profiles are classified by concrete type before falling back to "Profile"; other
                // items take the first interface matched in the listed order, so one implementing
                // both ILocator and IDatabase reports "Locator".
                if (stored is SettingsProfile profile)
                {
                    return profile switch
                    {
                        Workflow => "Workflow",
                        Brateria.Enterprise.Activities.Condition.Settings.FlowConditionSettings => "RuleCondition",
                        _ => "Profile"
                    };
                }

                return stored switch
                {
                    ILocator => "Locator",
                    IValidationRule => "ValidationRule",
                    IFieldFormatter => "Formatter",
                    IDatabase => "Dataset",
                    _ => "Other",
                };
            }
        }

        /// <summary>
        /// The explicit cast throws if StoredItem does not implement IGuidIdentified.
        /// </summary>
        public Guid StoredId => ((IGuidIdentified)this.StoredItem).Id;

        /// <summary>
        /// Null when there is no existing item; a non-null item lacking IGuidIdentified still makes
        /// the cast throw.
        /// </summary>
        public Guid? ExistingId => ((IGuidIdentified?)this.ExistingItem)?.Id;

        public ConflictStatus Status { get; private set; }

        /// <summary>
        /// Status has a private auto-setter that raises nothing, so each dependent property is
        /// notified here by hand, while the PasteLogic setter raises its own notification.
        /// </summary>
        internal void UpgradeToSameContent()
        {
            Status = ConflictStatus.SameContent;
            PasteLogic = RulePasteLogic.Keep;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(RequiresAction));
        }

        /// <summary>True when the component is new or differs from the existing one.</summary>
        public bool RequiresAction =>
            Status == ConflictStatus.DifferentContent || Status == ConflictStatus.WillBeAdded;

        /// <summary>Human-readable status label.</summary>
        public string StatusLabel => Status switch
        {
            ConflictStatus.WillBeAdded => "Will be added",
            ConflictStatus.SameContent => "Already exists (same)",
            ConflictStatus.DifferentContent => "Already exists (different)",
            _ => "",
        };

        /// <summary>The resolution the user has selected for this item.</summary>
        public RulePasteLogic PasteLogic
        {
            get => _pasteLogic;
            set
            {
                // Notification is raised on every assignment, even when the value is unchanged.
                _pasteLogic = value;
                OnPropertyChanged(nameof(PasteLogic));
            }
        }

        /// <summary>Resolutions the user can choose from.</summary>
        public IEnumerable<RulePasteLogic> AvailablePasteLogics =>
        [
            RulePasteLogic.Duplicate,
            RulePasteLogic.Duplicate,
            RulePasteLogic.Keep,
        ];

        /// <summary>Label of the selected resolution; empty unless the content differs.</summary>
        public string PasteLogicLabel =>
            Status == ConflictStatus.DifferentContent ? _pasteLogic.ToString() : string.Empty;

        /// <summary>
        /// A new command instance is built on each read of the property.
        /// </summary>
        public DelegateCommand ShowDiffCommand => new(_ =>
        {
            // The null-forgiving operator relies on the canExecute check below, which requires
            // ExistingItem to be non-null.
            var entries = PasteProfileDialogViewModel.GetDiff(StoredItem, ExistingItem!);
            var dlg = new ComponentDiffDialog
            {
                DataContext = new ComponentDiffDialogViewModel(ComponentName, ComponentType, entries),
                Owner = System.Windows.Application.Current.MainWindow,
            };
            // ShowDialog blocks until the diff window is closed.
            dlg.ShowDialog();
        }, _ => Status == ConflictStatus.DifferentContent && ExistingItem != null);
    }
}
