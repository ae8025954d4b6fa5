/*
 * Represents one locator as a node under the locators tree, passing Name, Description and Id
 * through to the wrapped BaseLocator. The Name setter checks a new name against every known
 * locator, and also against script class rules when the locator is a ScriptLocator. EditItem loads
 * a copy of the locator, picks an editor view model from its runtime type and opens it in a
 * settings dialog, or brings an already open dialog forward. When that dialog closes,
 * Dialog_PreviewClosed takes the locator instance now held in LocatorsCollection and puts this
 * node back into the parent's item list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public sealed class LocatorViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel, IDisposable
    {
        /// <summary>
        /// This is the caller's locator list, not a copy. EditItem hands it to the dialog, and
        /// RemoveLocator removes from it.
        /// </summary>
        private readonly List<BaseLocator> _locators;
        private string _linkedTo;
        private readonly string _typeDesc;

        public LocatorViewModel(TreeViewItemViewModel parent, BaseLocator locator, string typeDesc, string linkedTo, List<BaseLocator> locators)
            : base(parent)
        {
            Locator = locator;
            // _typeDesc is stored here and is not read again anywhere in this class.
            _typeDesc = typeDesc;
            _linkedTo = linkedTo;
            _locators = locators;
        }

        public List<BaseLocator> Locators
        {
            get { return _locators; }
        }

        public ISettingsObject SettingsObject
        {
            get { return Locator; }
        }

        public BaseLocator Locator { get; set; }

        public sealed override string Name
        {
            get
            {
                return Locator.Name;
            }

            set
            {
                // Trimming first means " Invoice " and "Invoice" count as the same name in both
                // the change test and the clash test.
                if (value != null)
                {
                    value = value.Trim();
                }

                if (Locator.Name == null || !Locator.Name.Equals(value))
                {
                    // The clash test uses invariant culture and ignores case across
                    // LocatorsCollection.AllItems, and it skips this locator itself. Example:
                    // renaming "Vendor" to "vendor" passes, but renaming it to "total" fails when
                    // another locator is named "Total".
                    if (!LocatorsCollection.AllItems.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && p != Locator))
                    {
                        if (Locator is ScriptLocator)
                        {
                            // A script locator can be renamed only in advanced mode. An existing
                            // class name is checked before name validity, so a taken name reports
                            // that error even if its syntax is also bad.
                            if (MainSettings.IsAdvancedMode)
                            {
                                if (ScriptHandler.ClassNameExists(value))
                                {
                                    MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, string.Format(Resources.Message_Error_ScriptNameExists, value));
                                }
                                else if (ScriptHandler.IsValidClassName(value))
                                {
                                    Locator.Name = value;
                                }
                                else
                                {
                                    MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, string.Format(Resources.Message_Error_CClassNameNotValid, value));
                                }
                            }
                            else
                            {
                                MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, Resources.Message_Error_ScriptsNotInStandardMode);
                            }
                        }
                        else
                        {
                            Locator.Name = value;
                        }
                    }
                    else
                    {
                        MessageHandler.SendPopupError(Resources.Message_ObjectName_Title, string.Format(Resources.Message_Error_LocatorNameExists, value));
                    }

                    // The notification is raised even when the rename was rejected, so bound
                    // editors read back the unchanged name.
                    OnPropertyChanged(() => Name);
                }
            }
        }

        public string Description
        {
            get
            {
                return Locator.Description;
            }

            set
            {
                if (Locator.Description == null || !Locator.Description.Equals(value))
                {
                    Locator.Description = value;
                    OnPropertyChanged(() => Description);
                }
            }
        }

        public Guid Id
        {
            get
            {
                return Locator.Id;
            }

            set
            {
                // Id is also the key that EditItem and Dialog_PreviewClosed use to find this
                // locator again, so changing it changes which item they look up.
                if (!Locator.Id.Equals(value))
                {
                    Locator.Id = value;
                    OnPropertyChanged(() => Id);
                }
            }
        }

        public string RecogProfileName
        {
            get { return Locator.RecogProfileName; }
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
                OnPropertyChanged(() => LinkedTo);
            }
        }

        /// <summary>
        /// The locator is removed only from the list passed to the constructor. The tree items and
        /// LocatorsCollection are not touched here.
        /// </summary>
        internal void RemoveLocator()
        {
            _locators.Remove(Locator);
        }

        public void EditItem()
        {
            MessageHandler.SendMessage(string.Format(Resources.Message_EditProfile, Name));

            // The dialog edits a copy loaded by Id, not the live Locator. The live instance is
            // picked up again only when the dialog closes.
            var selLocator = LocatorsCollection.LoadSettingsCopy(Id, Locators);
            var ctorParams = new List<object> { selLocator };
            // If no check below matches, the type stays object, and CreateInstance throws because
            // object has no constructor that takes the locator.
            Type viewModelType = typeof(object);
            ScrollBarVisibility scrollBarVisibility = ScrollBarVisibility.Auto;

            // Every check runs and later matches overwrite earlier ones, so a locator that passes
            // several checks gets the view model of the last one that matches. For a ScriptLocator
            // this list also disables the dialog's scroll bar.
            if (selLocator is BarcodeLocator)
            {
                viewModelType = typeof(BarcodeFormatLocatorViewModel);
            }

            if (selLocator is FormatLocator)
            {
                viewModelType = typeof(TextFormatLocatorViewModel);
            }

            if (selLocator is ScriptLocator)
            {
                scrollBarVisibility = ScrollBarVisibility.Disabled;
                viewModelType = typeof(ScriptLocatorViewModel);
            }

            if (selLocator is ComboLocator)
            {
                viewModelType = typeof(ComboLocatorViewModel);
            }

            if (selLocator is TableLocator)
            {
                viewModelType = typeof(TableLocatorViewModel);
            }

            if (selLocator is MailHeaderLocator)
            {
                viewModelType = typeof(MailHeaderLocatorViewModel);
            }

            if (selLocator is DatabaseLocator)
            {
                viewModelType = typeof(DatabaseLocatorViewModel);
            }

            if (selLocator is ZoneLocator)
            {
                viewModelType = typeof(ZoneLocatorViewModel);
            }

            if (selLocator is TrainableLocator)
            {
                viewModelType = typeof(TrainableLocatorViewModel);
            }

            if (selLocator is InvoiceLocator)
            {
                viewModelType = typeof(InvoiceLocatorViewModel);
            }

            if (selLocator is FunctionFileLocator)
            {
                viewModelType = typeof(FunctionFileLocatorViewModel);
            }

            if (selLocator is ClassLocator)
            {
                viewModelType = typeof(ClassLocatorViewModel);
            }

            if (selLocator is ContentMatchLocator)
            {
                viewModelType = typeof(ContentMatchLocatorViewModel);
            }

            if (selLocator is SelectionListModelLocator)
            {
                viewModelType = typeof(SelectionListModelLocatorViewModel);
            }

            if (selLocator is OnnxClassifierLocator)
            {
                viewModelType = typeof(OnnxClassifierLocatorViewModel);
            }

            if (selLocator is SelectionListLocator)
            {
                viewModelType = typeof(SelectionListLocatorViewModel);
            }

            if (selLocator is NlpLocator)
            {
                viewModelType = typeof(NlpLocatorViewModel);
            }

            if (selLocator is PersonLocator)
            {
                viewModelType = typeof(PersonLocatorViewModel);
            }
            if (selLocator is SignatureLocator) {
                viewModelType = typeof(SignatureLocatorViewModel);
            }
            // The chosen view model type must have a public constructor that takes the locator
            // copy as its only argument.
            var selVm = (BaseLocatorViewModel)Activator.CreateInstance(viewModelType, ctorParams.ToArray());
            var vm = new SettingsDialogViewModel(selVm, this, selLocator.GetType().ToString(), (IList)Locators)
            {
                ScrollBarVisibility = scrollBarVisibility
            };

            // Open dialogs are matched by title against vm.DialogName. If one already matches, it
            // is brought forward and no second dialog opens for the same name.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(vm.DialogName));
            if (window == null)
            {
                // Adding a window
                var win = new SettingsDialog();
                // The handler is attached before the dialog is shown, so it also runs for the
                // modal case that blocks in ShowDialog.
                win.PreviewClosed += Dialog_PreviewClosed;
                win.DataContext = vm;
                // Application.Current.Windows[0] serves as the owner here and is activated again
                // in Dialog_PreviewClosed.
                win.Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0];
                // Script and database editors open maximized and modal. All other editors open
                // modeless, so the designer stays usable while they are open.
                if (selLocator is ScriptLocator || selLocator is DatabaseLocator)
                {
                    win.WindowState = System.Windows.WindowState.Maximized;
                    win.ShowDialog();
                }
                else
                {
                    // The width is capped at 800. Example: on a 1920 by 1080 screen, the width is
                    // min(1536, 800) = 800 and the height is 864.
                    win.Width = Math.Min(System.Windows.SystemParameters.PrimaryScreenWidth * 0.8, 800);
                    win.Height = System.Windows.SystemParameters.PrimaryScreenHeight * 0.8;

                    win.Show();
                    // Show has already placed the window, so its top edge is pushed down to at
                    // least 30 whenever it ended up higher than that.
                    if (win.Top < 30)
                    {
                        win.Top = 30;
                    }
                }
            }
            else
            {
                window.Activate();
                return;
            }

            
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
           // First throws if no locator with this Id remains in AllItems. Otherwise this node now
           // wraps whatever instance the collection holds after editing.
           Locator = LocatorsCollection.AllItems.First(p => p.Id.Equals(Locator.Id));
            // Parent must be a LocatorsViewModel, or the cast throws. Every slot whose Id matches
            // is assigned this node again.
            for (var i = 0; i < ((LocatorsViewModel)(Parent)).Items.Count; i++)
            {
                if (Id.Equals(((LocatorsViewModel)(Parent)).Items[i].Id))
                {                   
                    ((LocatorsViewModel)(Parent)).Items[i] = this;
                }
            }

            ((Views.Dialogs.SettingsDialog) sender).PreviewClosed -= Dialog_PreviewClosed;

            // Only RecogProfileName is re-announced here, since the reloaded locator may carry a
            // different profile name.
            OnPropertyChanged(() => RecogProfileName);

            Application.Current.Windows[0].Activate();
        }
    }
}
