/*
 * Wraps one SettingsProfile, either a Workflow or a RuleSettings, as a line in the workflow tree,
 * together with the shared profile list it belongs to. Name and Id read and write straight through
 * to the wrapped profile. A rename is accepted only when it is unique, ignoring case, within the
 * matching ProfilesCollection list. LinkedTo holds a display string of linking accounts that the
 * parent computes. EditItem opens a settings dialog on a copy of the profile, or brings an already
 * open dialog with the same title to the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.WorkflowsViewModels
{
    public class WorkflowLineViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel, IDisposable
    {
        private string _linkedTo;
        private readonly string _typeDesc;
        /// <summary>
        /// The list the wrapped profile lives in, kept by reference, so RemoveItem and the parent's
        /// collection handler change the caller's list itself.
        /// </summary>
        private readonly List<SettingsProfile> _items;

        public WorkflowLineViewModel(TreeViewItemViewModel parent, SettingsProfile item, string typeDesc, string linkedTo, List<SettingsProfile> items) : base(parent, false)
        {
            Item = item;
            _typeDesc = typeDesc;
            _linkedTo = linkedTo;
            _items = items;
        }

        public List<SettingsProfile> Items => _items;

        public ISettingsObject SettingsObject => Item;

        public SettingsProfile Item { get; set; }

        public override string Name
        {
            get
            {
                return Item.Name;
            }
            set
            {
                // Clean string
                value = value?.Trim();

                if (Item.Name != null && Item.Name.Equals(value))
                    return;

                if (Item is Workflow)
                {
                    // The check ignores case and skips Item itself, so renaming "Main" to "MAIN"
                    // on the same profile passes. On a clash an error popup is shown and Item.Name
                    // keeps its old value.
                    if (ProfilesCollection.WorkflowProfiles.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && !ReferenceEquals(p, Item))) // Allow internal changes even if file name would not be unique
                        MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, string.Format(Resources.Message_Error_ProjectFileExists, value));
                    else
                        Item.Name = value;
                }

                // A profile that is neither a Workflow nor a RuleSettings is never renamed,
                // because both branches are skipped.
                if (Item is RuleSettings)
                {
                    if (ProfilesCollection.RuleProfiles.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && !ReferenceEquals(p, Item)))
                        MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, string.Format(Resources.Message_Error_ProjectFileExists, value));
                    else
                        Item.Name = value;
                }

                // Raised even when the rename was rejected, so a bound editor reads Name again and
                // shows the stored Item.Name instead of the rejected text.
                OnPropertyChanged("Name");
            }
        }

        public Guid Id
        {
            get
            {
                return Item.Id;
            }
            set
            {
                if (!Item.Id.Equals(value))
                {
                    Item.Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public bool IsDefault
        {
            get { return Item.IsDefault; }
        }

        public string LinkedTo
        {
            get
            {
                return _linkedTo;
            }
            set
            {
                _linkedTo = value;
                OnPropertyChanged("LinkedTo");
            }
        }

        /// <summary>
        /// Removes only the profile from the shared list; this line view model is not taken out of
        /// any tree collection here.
        /// </summary>
        internal void RemoveItem()
        {
            _items.Remove(Item);
        }

        public void EditItem()
        {
            MessageHandler.SendMessage(String.Format(Resources.Message_EditProfile, Name));

            // The dialog works on a copy, never on Item itself: workflows are reloaded through
            // ProfilesCollection.LoadSettingsCopy by Id from Items, and other profiles are cloned
            // with ObjectCopier.
            var item = Item is Workflow ? ProfilesCollection.LoadSettingsCopy(Id, Items) : ObjectCopier.Clone(Item);
            // Activator picks WorkflowViewModel or RuleSettingsViewModel from the copy's runtime
            // type and passes (item, this) as constructor arguments.
            var vm = new SettingsDialogViewModel(
                (ISettingsObjectViewModel)Activator.CreateInstance(item is Workflow ? typeof(WorkflowViewModel) : typeof(RuleSettingsViewModel),
                [item, this]), this, item.GetType().ToString(), Items)
            { ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

            // Open dialogs are matched by window title against DialogName; if one exists it is
            // activated and the newly built vm is dropped, so the same profile is never opened
            // twice.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(vm.DialogName));
            if (window == null)
            {
                SettingsDialog sdlg = new SettingsDialog();
                sdlg.PreviewClosed += new EventHandler<WindowPreviewClosedEventArgs>(Dialog_PreviewClosed);
                sdlg.DataContext = vm;
                sdlg.WindowState = System.Windows.WindowState.Maximized;
                // The owner is taken as the first entry of Application.Current.Windows, cast to
                // ContentControl.
                sdlg.Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0];
                // Show is modeless, so EditItem returns while the dialog is still open and the
                // caller continues right away.
                sdlg.Show();
            }
            else
                window.Activate();
        }

        void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e) { }
    }
}
