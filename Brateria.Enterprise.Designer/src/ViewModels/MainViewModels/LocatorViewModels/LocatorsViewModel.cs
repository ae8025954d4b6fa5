/*
 * Shows one group of locators as a tree-view header whose children are LocatorViewModel items, and
 * keeps those items in step with the shared lists in LocatorsCollection. The group passed to the
 * constructor drives several parallel switches that choose the display name, icon, source list,
 * default name pattern and concrete locator class. Reading Items creates the collection on first
 * use and rebuilds it from the source list on every read. The CollectionChanged handler writes
 * single adds and removes back to each view model's own source list. Context-menu entries built by
 * ComposeContextMenu are routed through RunContext to add, edit, remove, copy, paste or replace a
 * locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Scripting;
using System.Collections.Specialized;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using System.Reflection;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    /// <summary>
    /// Each instance serves one LocatorGroups value, fixed at construction. SelectedItem is the
    /// item that the edit, remove, copy, paste and replace commands act on, and those commands need
    /// it to be non-null.
    /// </summary>
    public class LocatorsViewModel: TreeViewHeaderViewModel
    {
        /// <summary>
        /// Backing field for SelectedItem. ComposeContextMenu reads it directly next to the
        /// property, so both must refer to the same object.
        /// </summary>
        private LocatorViewModel _selectedItem;
        /// <summary>
        /// Every switch below branches on this value. A new enum member therefore needs a case in
        /// Name, Icon, RefreshCollection and AddItem, or reading that member's header throws
        /// NotImplementedException.
        /// </summary>
        private readonly LocatorGroups _locatorGroup;
        /// <summary>
        /// Stays null until Items is first read. RefreshCollection returns at once while it is
        /// null, so no rebuild runs for a header whose Items has never been read.
        /// </summary>
        private RadObservableCollection<LocatorViewModel> _items;
        private CoreSettings _settings;

        /// <summary>
        /// Only Signature has an explicit value. MailHeader is 13 by implicit numbering, so 14 is
        /// skipped, and ContentMatch through OnnxClassifier take 16 to 19. Inserting a member
        /// before Signature shifts the numbers of the members above it.
        /// </summary>
        public enum LocatorGroups
        {
            Barcode,
            Format,
            Table,
            Zone,
            Database,
            Script,
            Combo,
            Trainable,
            Invoice,
            FunctionFile,
            Classifier,
            Nlp,
            Person,
            MailHeader,
            /// <summary>
            /// Setting 15 here leaves 14 unused and fixes the numbering of the members that follow.
            /// </summary>
            Signature = 15,
            ContentMatch,
            SelectionList,
            SelectionListModel,
            OnnxClassifier
        }

        /// <summary>
        /// Stores only the settings and the group. The item collection is not built until Items is
        /// read.
        /// </summary>
        public LocatorsViewModel(CoreSettings settings, LocatorGroups locatorGroup) : base(true, "", null)
        {
            _settings = settings;
            _locatorGroup = locatorGroup;
        }

        /// <summary>
        /// Mirrors changes in _items onto the source list of the affected view model. Only the
        /// first entry of NewItems or OldItems is read, which fits the single Add in AddItem and
        /// the single Remove in RemoveItem.
        /// </summary>
        private void locators_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    //Syncro logic
                    var list = ((LocatorViewModel)e.NewItems[0]).Locators;
                    // Places the locator in its source list at the index its view model has in
                    // _items. The remove-then-insert order keeps it from being listed twice.
                    // Example: with three barcode locators, the Items read inside AddItem rebuilds
                    // three entries and the new one lands at index 3. Remove then finds nothing,
                    // and Insert(3) appends it to the three-entry list.
                    var affectedItem = _items.IndexOf((LocatorViewModel)e.NewItems[0]);
                    list.Remove(((LocatorViewModel)e.NewItems[0]).Locator);
                    list.Insert(affectedItem, ((LocatorViewModel)e.NewItems[0]).Locator);
                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    // The view model's Locators list is the source list it was created with, so
                    // removing from it deletes the locator from the shared collection.
                    var list = ((LocatorViewModel)e.OldItems[0]).Locators;
                    var baseLocator = ((LocatorViewModel)e.OldItems[0]).Locator;
                    //syncrologic
                    list.Remove(baseLocator);
                    // Script locators also have a document in ScriptHandler registered under their
                    // name. That document is removed together with the locator so the name is free
                    // again.
                    if (baseLocator is IScriptObject)
                    {
                        ScriptHandler.DocumentRemove(baseLocator.Name);
                    }
                    break;
                }
                // Replace does not touch the source lists.
                case NotifyCollectionChangedAction.Replace:
                    break;
                // RefreshCollection clears and refills _items while notifications are suspended.
                // Ignoring Reset means that a rebuild can never empty the source lists through
                // this handler.
                case NotifyCollectionChangedAction.Reset:
                    break;
                // Any other action, such as Move, throws. Reordering _items directly is therefore
                // not supported.
                default:
                    throw new Exception("Unhandled locators observablecollection action: " + e.Action);
            }

        }

        public CoreSettings BaseSettings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                OnPropertyChanged("BaseSettings");
            }
        }

        public LocatorViewModel SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Text binding for the selected item's name, empty when nothing is selected. The setter
        /// renames only when a selection exists and the text differs under a case-sensitive
        /// comparison. It then notifies both this property and SelectedItem so bindings on either
        /// one refresh.
        /// </summary>
        public string SelectedItemValue
        {
            get => SelectedItem == null ? "" : SelectedItem.Name;
            set
            {
                if (SelectedItem != null && !SelectedItem.Name.Equals(value))
                {
                    SelectedItem.Name = value;
                    OnPropertyChanged("SelectedItemValue");
                    OnPropertyChanged("SelectedItem");
                }
            }

        }

        public LocatorGroups ProfileGroup { get { return _locatorGroup; } }

        /// <summary>
        /// The display name depends only on the group. The setter forwards to the base class, but
        /// the getter never reads that value back. Some names come from localized resources and the
        /// rest are fixed English text. Invoice uses the LocatorGroups_Amount resource entry.
        /// </summary>
        public override string Name
        {
            get
            {
                switch (ProfileGroup)
                {
                    case LocatorGroups.Barcode:
                        return Resources.LocatorGroups_Barcode;
                    case LocatorGroups.Format:
                        return Resources.LocatorGroups_Format;
                    case LocatorGroups.Table:
                        return Resources.LocatorGroups_Table;
                    case LocatorGroups.MailHeader:
                        return "Mailheader";
                    case LocatorGroups.Database:
                        return Resources.LocatorGroups_Database;
                    case LocatorGroups.Combo:
                        return Resources.LocatorGroups_Combo;
                    case LocatorGroups.Script:
                        return Resources.LocatorGroups_Script;
                    case LocatorGroups.Zone:
                        return Resources.LocatorGroups_Zone;
                    case LocatorGroups.Trainable:
                        return Resources.LocatorGroups_Trainable;
                    case LocatorGroups.Invoice:
                        return Resources.LocatorGroups_Amount;
                    case LocatorGroups.FunctionFile:
                        return Resources.LocatorGroups_FunctionFile;
                    case LocatorGroups.Classifier:
                        return "Classification";
                    case LocatorGroups.Nlp:
                        return "Natural Language Processing";
                    case LocatorGroups.Person:
                        return "Person";
                    case LocatorGroups.Signature:
                        return "Signature";
                    case LocatorGroups.ContentMatch:
                        return "Content Match";
                    case LocatorGroups.SelectionList:
                        return "Selection List";
                    case LocatorGroups.SelectionListModel:
                        return "Selection List Model";
                    case LocatorGroups.OnnxClassifier:
                        return "ONNX Classifier";
                    default:
                        throw new NotImplementedException("Locator group '" + _locatorGroup + "' not handled");
                }
            }
            set
            {
                base.Name = value;

            }
        }

        /// <summary>
        /// Pack URI of the group's image in the Designer assembly. As with Name, the getter ignores
        /// any value given to the setter, and many groups share the same image.
        /// </summary>
        public override string Icon
        {
            get
            {
                switch (ProfileGroup)
                {
                    case LocatorGroups.Barcode:
                        return "/Brateria.Enterprise.Designer;component/Images/a.barcode.png";
                    case LocatorGroups.Format:
                        return "/Brateria.Enterprise.Designer;component/Images/a.locatorformat.png";
                    case LocatorGroups.Table:
                        return "/Brateria.Enterprise.Designer;component/Images/a.locatortable.png";
                    case LocatorGroups.MailHeader:
                        return "/Brateria.Enterprise.Designer;component/Images/a.locatortable.png";
                    case LocatorGroups.Database:
                        return "/Brateria.Enterprise.Designer;component/Images/a.database.png";
                    case LocatorGroups.Zone:
                        return "/Brateria.Enterprise.Designer;component/Images/a.extraction.png";
                    case LocatorGroups.Script:
                        return "/Brateria.Enterprise.Designer;component/Images/a.script.png";
                    case LocatorGroups.Combo:
                        return "/Brateria.Enterprise.Designer;component/Images/a.combo.png";
                    case LocatorGroups.Trainable:
                        return "/Brateria.Enterprise.Designer;component/Images/a.tableselect.png";
                    case LocatorGroups.Invoice:
                        return "/Brateria.Enterprise.Designer;component/Images/a.currency.png";
                    case LocatorGroups.FunctionFile:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.Classifier:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.Nlp:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.Person:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.Signature:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.ContentMatch:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.SelectionList:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.SelectionListModel:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case LocatorGroups.OnnxClassifier:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    default:
                        throw new NotImplementedException("Locator group '" + _locatorGroup + "' not handled");
                }
            }
            set
            {
                base.Icon = value;

            }
        }

        /// <summary>
        /// Each read creates the collection if needed, hooking the sync handler once, and then
        /// calls RefreshCollection. Every access therefore rebuilds the children as new
        /// LocatorViewModel instances and re-scans all profiles for links. Code that must keep
        /// object identity, such as RemoveItem, uses _items instead.
        /// </summary>
        public virtual RadObservableCollection<LocatorViewModel> Items
        {

            get
            {
                if (_items == null)
                {
                    _items = new RadObservableCollection<LocatorViewModel>();
                    _items.CollectionChanged += locators_CollectionChanged;
                }
                RefreshCollection();
                return _items;
            }
        }

        /// <summary>
        /// Rebuilds the children from the group's list in LocatorsCollection through
        /// GenerateProfilesList. The type description passed here becomes each item's type text.
        /// </summary>
        public void RefreshCollection()
        {
            if (_items == null) { return; }
            // Suspending notifications before Clear and AddRange keeps the view from refreshing on
            // every entry. It also means the sync handler receives no Remove events, which would
            // otherwise delete every locator from its source list.
            _items.SuspendNotifications();
            _items.Clear();
            switch (ProfileGroup)
            {
                case LocatorGroups.Barcode:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.BarcodeLocators, "Barcode Locators"));
                    break;
                case LocatorGroups.Format:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.FormatLocators, "Text Locators"));
                    break;
                case LocatorGroups.Table:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.TableLocators, "Table Locators"));
                    break;
                case LocatorGroups.MailHeader:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.MailHeaderLocators, "Mailheader Locators"));
                    break;
                case LocatorGroups.Database:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.DatabaseLocators, "Database Locators"));
                    break;
                case LocatorGroups.Zone:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.ZoneLocators, "Zone Locators"));
                    break;
                case LocatorGroups.Script:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.ScriptLocators, "Script Locators"));
                    break;
                case LocatorGroups.Combo:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.ComboLocators, "Combo Locators"));
                    break;
                case LocatorGroups.Trainable:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.TrainableLocators, "Trainable Locators"));
                    break;
                case LocatorGroups.Invoice:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.InvoiceLocators, "Invoice Locators"));
                    break;
                case LocatorGroups.FunctionFile:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.FunctionFileLocators, "Functionfile Locators"));
                    break;
                case LocatorGroups.Classifier:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.ClassLocators, "Classification Locators"));
                    break;
                case LocatorGroups.Nlp:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.NlpLocators, "Natural Language Processing Locators"));
                    break;
                case LocatorGroups.Person:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.PersonLocators, "Person Locators"));
                    break;
                case LocatorGroups.Signature:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.SignatureLocators, "Signature Locators"));
                    break;
                case LocatorGroups.ContentMatch:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.ContentMatchLocators, "Content Match Locators"));
                    break;
                case LocatorGroups.SelectionListModel:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.SelectionListModelLocators, "Selection List Model Locators"));
                    break;
                case LocatorGroups.OnnxClassifier:
                    _items.AddRange(GenerateProfilesList(LocatorsCollection.OnnxClassifierLocators, "ONNX Classifier Locators"));
                    break;
                case LocatorGroups.SelectionList:
                        _items.AddRange(GenerateProfilesList(LocatorsCollection.SelectionListLocators, "Selection List Locators"));
                        break;
                default:
                    throw new NotImplementedException("Locator group '" + _locatorGroup + "' not handled");
            }
            _items.ResumeNotifications();
        }

        /// <summary>
        /// Creates a locator of the group's concrete class and gives it a name not used by any
        /// locator in any group, compared case-insensitively. It then adds it through Items, where
        /// the Add handler also stores it in the source list.
        /// </summary>
        private void AddItem()
        {
            BaseLocator item = null;
            var iText = 1;

            switch (_locatorGroup)
            {
                case LocatorGroups.Barcode:
                    item = new BarcodeLocator();
                    // Numbering starts at the group's count plus one, and the loop moves forward
                    // only while the name clashes. Example: two barcode locators give "<LocBarcode
                    // 3>". If that name exists, the first pass rewrites the same text because of
                    // the post-increment, leaving iText at 4. The next pass tries "<LocBarcode 4>"
                    // and stops if it is free.
                    iText = LocatorsCollection.BarcodeLocators.Count + 1;
                    item.Name = "<LocBarcode " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocBarcode " + iText++ + ">";
                    }
                    // Reading Items rebuilds the collection before Add, so the new view model is
                    // appended after the current, name-sorted entries.
                    Items.Add(new LocatorViewModel(this, item, "Barcode Locators", "", LocatorsCollection.BarcodeLocators));
                    break;
                case LocatorGroups.Format:
                    item = new FormatLocator();
                    iText = LocatorsCollection.FormatLocators.Count + 1;
                    item.Name = "<LocFmt " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocFmt " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Text Locators", "", LocatorsCollection.FormatLocators));
                    break;
                case LocatorGroups.Combo:
                    item = new ComboLocator();
                    iText = LocatorsCollection.ComboLocators.Count + 1;
                    item.Name = "<LocCombo " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocCombo " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Combo Locators", "", LocatorsCollection.ComboLocators));
                    break;
                // Script locators use a plain "ScriptLocatorN" name. The name is accepted only
                // when it clashes with neither an existing locator nor a class name already known
                // to ScriptHandler.
                case LocatorGroups.Script:
                    {
                        item = new ScriptLocator();
                        iText = LocatorsCollection.ScriptLocators.Count + 1;
                        var itemName = "ScriptLocator" + iText;
                        // The same post-increment pattern applies here: the first clashing pass
                        // repeats the current number, and later passes step upward until both
                        // checks pass.
                        while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(itemName, StringComparison.InvariantCultureIgnoreCase)) || ScriptHandler.ClassNameExists(itemName))
                        {
                            itemName = "ScriptLocator" + iText++;
                        }
                        // The name is set only after the loop, because the lambda tests the local
                        // itemName rather than item.Name.
                        item.Name = itemName;
                        Items.Add(new LocatorViewModel(this, item, "Script Locators", "", LocatorsCollection.ScriptLocators));
                    }
                    break;
                case LocatorGroups.Table:
                    item = new TableLocator();
                    iText = LocatorsCollection.TableLocators.Count + 1;
                    item.Name = "<LocTable " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocTable " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Table Locators", "", LocatorsCollection.TableLocators));
                    break;
                case LocatorGroups.MailHeader:
                    item = new MailHeaderLocator();
                    iText = LocatorsCollection.MailHeaderLocators.Count + 1;
                    item.Name = "<LocMailHeader " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocMailHeader " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "MailHeader Locators", "", LocatorsCollection.MailHeaderLocators));
                    break;
                case LocatorGroups.Database:
                    item = new DatabaseLocator();
                    iText = LocatorsCollection.DatabaseLocators.Count + 1;
                    item.Name = "<LocDB " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocDB " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Database Locators", "", LocatorsCollection.DatabaseLocators));
                    break;
                case LocatorGroups.Zone:
                    item = new ZoneLocator();
                    iText = LocatorsCollection.ZoneLocators.Count + 1;
                    item.Name = "<LocZone " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocZone " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Zone Locators", "", LocatorsCollection.ZoneLocators));
                    break;
                case LocatorGroups.Trainable:
                    item = new TrainableLocator();
                    iText = LocatorsCollection.TrainableLocators.Count + 1;
                    item.Name = "<LocTrainable " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocTrainable " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Trainable Locators", "", LocatorsCollection.TrainableLocators));
                    break;
                case LocatorGroups.Invoice:
                    item = new InvoiceLocator(true);
                    iText = LocatorsCollection.InvoiceLocators.Count + 1;
                    item.Name = "<LocInvoice " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocInvoice " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Invoice Locators", "", LocatorsCollection.InvoiceLocators));
                    break;
                case LocatorGroups.FunctionFile:
                    item = new FunctionFileLocator();
                    iText = LocatorsCollection.FunctionFileLocators.Count + 1;
                    item.Name = "<LocFuncfile " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocFuncfile " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Functionfile Locators", "", LocatorsCollection.FunctionFileLocators));
                    break;
                case LocatorGroups.Classifier:
                    item = new ClassLocator();
                    iText = LocatorsCollection.ClassLocators.Count + 1;
                    item.Name = "<LocClass " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocClass " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Classification Locators", "", LocatorsCollection.ClassLocators));
                    break;
                case LocatorGroups.Nlp:
                    item = new NlpLocator();
                    iText = LocatorsCollection.NlpLocators.Count + 1;
                    item.Name = "<LocNlp " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocNlp " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Natural Language Processing Locators", "", LocatorsCollection.NlpLocators));
                    break;
                case LocatorGroups.Person:
                    item = new PersonLocator();
                    iText = LocatorsCollection.PersonLocators.Count + 1;
                    item.Name = "<LocPerson " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocPerson " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Person Locators", "", LocatorsCollection.PersonLocators));
                    break;
                case LocatorGroups.Signature:
                    item = new SignatureLocator();
                    iText = LocatorsCollection.SignatureLocators.Count + 1;
                    item.Name = "<LocSignature " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocSignature " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Signature Locators", "", LocatorsCollection.SignatureLocators));
                    break;
                case LocatorGroups.ContentMatch:
                    item = new ContentMatchLocator();
                    iText = LocatorsCollection.ContentMatchLocators.Count + 1;
                    item.Name = "<LocContentMatch " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocContentMatch " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Content Match Locators", "", LocatorsCollection.ContentMatchLocators));
                    break;
                    case LocatorGroups.SelectionList:
                        item = new SelectionListLocator();
                        iText = LocatorsCollection.SelectionListLocators.Count + 1;
                        item.Name = "<LocSelectionList " + iText + ">";
                        while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            item.Name = "<LocSelectionList " + iText++ + ">";
                        }
                        Items.Add(new LocatorViewModel(this, item, "Selection List Locators", "", LocatorsCollection.SelectionListLocators));
                        break;                    
                case LocatorGroups.SelectionListModel:
                    item = new SelectionListModelLocator();
                    iText = LocatorsCollection.SelectionListModelLocators.Count + 1;
                    item.Name = "<LocSelectionListModel " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocSelectionListModel " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "Selection List Model Locators", "", LocatorsCollection.SelectionListModelLocators));
                    break;
                case LocatorGroups.OnnxClassifier:
                    item = new OnnxClassifierLocator();
                    iText = LocatorsCollection.OnnxClassifierLocators.Count + 1;
                    item.Name = "<LocOnnxClassifier " + iText + ">";
                    while (LocatorsCollection.AllItems.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = "<LocOnnxClassifier " + iText++ + ">";
                    }
                    Items.Add(new LocatorViewModel(this, item, "ONNX Classifier Locators", "", LocatorsCollection.OnnxClassifierLocators));
                    break;
                default:
                    throw new NotImplementedException("Locator group '" + _locatorGroup + "' not handled");
            }

            // The default case throws before this point, so item is always set when the message is
            // sent.
            MessageHandler.SendMessage.Invoke("New locator added: " + item.Name);
        }
        /// <summary>
        /// Puts a copy of the selected locator on the designer clipboard, keyed by group and
        /// assembly version. Any failure is shown as an error popup instead of being thrown.
        /// </summary>
        private void CopyItem()
        {
            try
            {
                if (SelectedItem != null)
                {
                    var p = SelectedItem.Locator;
                    // StoreItems runs before SetData so that the stored state is part of the
                    // clipboard data. UnStoreItems in the finally block restores the live locator
                    // even when SetData throws.
                    p.StoreItems();
                    try
                    {
                        // The key joins the enum name with the executing assembly version, so data
                        // copied in one group or build version is not offered for pasting in
                        // another.
                        DesignerClipboard.SetData(_locatorGroup + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), p);

                    }
                    finally
                    {
                        p.UnStoreItems();
                    }
                }
            }
            catch (Exception e)
            {
                // Only code inside the null check can throw, so SelectedItem is set when the title
                // is formatted.
                MessageHandler.SendPopupError(string.Format(Resources.Message_Error_LocatorCopy_Title, SelectedItem.Name), e.Message);
            }
        }
        /// <summary>
        /// Pasting needs data under this group's key and a selected item, because the selected
        /// locator's type is used to check the clipboard content.
        /// </summary>
        private bool CanPasteItem => DesignerClipboard.ContainsData(_locatorGroup + Assembly.GetExecutingAssembly().GetName().Version?.ToString()) && SelectedItem != null;
        /// <summary>
        /// Reads a locator from the clipboard, gives it a new Id, and resolves name conflicts
        /// through PasteProfileDialog when CollectConflicts reports one. It then refreshes every
        /// component tree view. Global.UpdatedStoredIds is used during the paste and is cleared on
        /// every exit path.
        /// </summary>
        private void PasteItemWithDialog()
        {
            var name = "";
            try
            {
                if (!CanPasteItem) { return; }
                var location = _locatorGroup + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                // The target type is the runtime type of the selected locator. Clipboard data of
                // any other locator class is rejected, even within the same key.
                var targetType = SelectedItem.Locator.GetType();

                if (!DesignerClipboard.TryGetData<BaseLocator>(location, out var locator) || !targetType.IsInstanceOfType(locator))
                {
                    throw new InvalidOperationException($"Clipboard data does not contain a valid '{_locatorGroup}' locator");
                }

                // A fresh Id keeps the pasted locator from sharing its identity with the copied
                // original.
                locator.Id = Guid.NewGuid();

                // CollectConflicts returns the first conflict and the others. Only a non-null
                // first conflict leads to the dialog.
                var (conflict, others) = PasteProfileDialogViewModel.CollectConflicts(locator);

                if (conflict != null)
                {
                    var pasteVm = new PasteProfileDialogViewModel(conflict, others);
                    var dialog = new Views.Dialogs.PasteProfileDialog()
                    {
                        DataContext = pasteVm,
                        Owner = Application.Current.MainWindow
                    };
                    dialog.ShowDialog();

                    // On confirmation, the locator takes the name chosen in the dialog, and
                    // ApplyToCollections writes the dialog's result into the collections.
                    // Cancelling returns at once, and the finally block still resets the shared id
                    // map.
                    if (pasteVm.Confirmed)
                    {
                        locator.Name = pasteVm.PastedName;
                        // name is only filled in here, so the error title shows the chosen name
                        // only when the dialog was confirmed.
                        name = pasteVm.PastedName;
                        pasteVm.ApplyToCollections();
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // Without a conflict, an empty id map is prepared in Global.UpdatedStoredIds
                    // for the rest of the paste. The finally block sets it back to null.
                    Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
                }

                //Reload all component collections
                {
                    // Every locator, database, validation rule, field formatter and project header
                    // rebuilds its children. These headers can show links to the pasted component.
                    foreach (var lvm in LocatorsCollectionViewModel.Instance.TreeViewItems)
                    {
                        lvm.RefreshCollection();
                    }

                    foreach (var lvm in DatabasesCollectionViewModel.Instance.TreeViewItems)
                    {
                        lvm.RefreshCollection();
                    }

                    foreach (var lvm in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
                    {
                        lvm.RefreshCollection();
                    }

                    foreach (var lvm in FieldFormattersCollectionViewModel.Instance.TreeViewItems)
                    {
                        lvm.RefreshCollection();
                    }

                    foreach (var lvm in ProjectsCollectionViewModel.Instance.TreeViewItems)
                    {
                        lvm.RefreshCollection();
                    }
                }
                // UnStoreItems runs only after the refreshes. If an earlier step throws, this call
                // is skipped and the catch block reports the error.
                locator.UnStoreItems();
                MessageHandler.SendMessage.Invoke("Locator '" + locator.Name + "' pasted");
            }
            catch (Exception e)
            {
                MessageHandler.SendPopupError.Invoke(string.Format(Resources.Message_Error_LocatorPaste_Title, name), e.Message);
            }
            finally
            {
                // Runs after success, cancel or failure, so Global.UpdatedStoredIds never stays
                // set after a paste.
                Global.UpdatedStoredIds = null;
            }
        }
        /// <summary>
        /// Removes the selected locator unless CoreSettings reports its Id as in use. A refused
        /// removal leaves both _items and the source list unchanged.
        /// </summary>
        private void RemoveItem()
        {
            if (SelectedItem != null)
            {
                if (CoreSettings.IsComponentInUse(SelectedItem.Id))
                {
                    MessageHandler.SendPopupError("Cannot remove component", "The component is still in use in other profiles, locators or validation rules. Please remove all links before removing.");
                    return;
                }

                // Removing from _items rather than Items avoids a rebuild that would replace the
                // view model instances before the remove. The Remove event then drops the locator
                // from its source list and any script document.
                _items.Remove(SelectedItem);
                MessageHandler.SendMessage("Locator Removed");
            }
        }

        /// <summary>
        /// Builds one view model per locator, sorted by name. Each one carries a details string
        /// that lists every component referencing that locator's Id, and each gets the original
        /// list as its source list for the sync handler.
        /// </summary>
        protected virtual List<LocatorViewModel> GenerateProfilesList(List<BaseLocator> locators, string typeDesc)
        {
            var profiles = new List<LocatorViewModel>();
            var details = "";
            // details is reset for each locator, so the links of one locator never carry over to
            // the next.
            foreach (var l in locators.OrderBy(p => p.Name))
            {
                details = "";
                // Every entry in RuleProfiles is cast to RuleSettings. Any entry of another type
                // would throw InvalidCastException and stop the rebuild.
                foreach (var a in ProfilesCollection.RuleProfiles.Where(x => ((RuleSettings)x).Pattern.HasComponentId(l.Id)))
                {
                    // Entries are joined with " ; " in a fixed order: rule patterns, then
                    // separation, extraction, classification, removal, docreview profiles, and
                    // finally other locators. Example: a locator used by rule profile B and
                    // extraction profile A gets "RulePattern[B] ; Extraction[A]".
                    details += (details.Equals("") ? "" : " ; ") + "RulePattern[" + a.Name + "]";
                }

                foreach (var a in ProfilesCollection.SeparationSettingsProfiles.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + "Separation[" + a.Name + "]";
                }

                foreach (var a in ProfilesCollection.ExtractionSettingsProfiles.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + "Extraction[" + a.Name + "]";
                }

                foreach (var a in ProfilesCollection.ClassificationSettingsProfiles.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + "Classification[" + a.Name + "]";
                }

                foreach (var a in ProfilesCollection.RemovalSettingsProfiles.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + "Removal[" + a.Name + "]";
                }

                foreach (var a in ProfilesCollection.DocReviewSettingsProfiles.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + "Docreview[" + a.Name + "]";
                }

                // Other locators appear under their LocatorType name, so a combo locator that uses
                // this one adds an entry of the form Type[name].
                foreach (var a in LocatorsCollection.AllItems.Where(x => x.HasComponentId(l.Id)))
                {
                    details += (details.Equals("") ? "" : " ; ") + a.LocatorType.ToString() + "[" + a.Name + "]";
                }

                profiles.Add(new LocatorViewModel(this, l, typeDesc, details, locators));
            }
            return profiles;
        }

        /// <summary>
        /// Points every reference to the selected locator at newId. This covers all profiles, flow
        /// profiles, locators and validation rules, after which the list is rebuilt so the link
        /// details match. A selected item is required.
        /// </summary>
        protected virtual void ReplaceItem(Guid newId)
        {
            var oldId = SelectedItem.Id;
            // Profiles are copied with ToList before ForEach, so the replacement runs over a list
            // snapshot of the profiles.
            ProfilesCollection.AllProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
            ProfilesCollection.AllFlowProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
            LocatorsCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
            ValidationRulesCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
            // Rebuilding refreshes the details text of this group only. Other headers keep their
            // old link text until they are rebuilt.
            RefreshCollection();
        }

        /// <summary>
        /// Rebuilds the whole menu each time, so enabled states follow the current selection and
        /// mode. Outside advanced mode, edit, add and remove are disabled for the Script group, and
        /// copy and paste are disabled for every group.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("EDIT", Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null && (Designer.ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode || !_locatorGroup.Equals(LocatorGroups.Script)), "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, Designer.ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode || !_locatorGroup.Equals(LocatorGroups.Script), "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            // Remove is offered only when the selected item's LinkedTo is empty. RemoveItem still
            // checks CoreSettings.IsComponentInUse before deleting.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedItem != null && _selectedItem.LinkedTo.Length == 0 && (Designer.ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode || !_locatorGroup.Equals(LocatorGroups.Script)), "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, Designer.ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode && SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            // Paste uses CanPasteItem, so it is enabled only when clipboard data for this group
            // and version exists and an item is selected.
            ContextMenuItems.Add(new ContextMenuItem("PASTE", Resources.ContextMenu_Paste, RunContextCommand, Designer.ViewModels.MainViewModels.MainViewModels.MainSettings.IsAdvancedMode && CanPasteItem, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // The parent entry has no command of its own and is enabled only for a linked
            // selection whose source list is not empty. Its sub-entries carry the actual commands.
            var replaceBy = new ContextMenuItem("REPLACEBY", Resources.ContextMenu_ReplaceBy, null, SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Locators.Count > 0);
            if (SelectedItem != null)
            {
                foreach (var p in SelectedItem.Locators.OrderBy(p => p.Name))
                {
                    // The selected locator is left out so that it cannot be replaced by itself.
                    if (p != _selectedItem.Locator)
                    {
                        // The command text is "REPLACEBY" followed by the target's Guid, which
                        // RunContext splits apart again.
                        replaceBy.SubItems.Add(new ContextMenuItem("REPLACEBY" + p.Id, p.Name, RunContextCommand, true));
                    }
                }
            }
            ContextMenuItems.Add(replaceBy);
        }

        /// <summary>
        /// Commands are compared in upper case. A "REPLACEBY" command matches no case in the
        /// switch, falls to default, and is handled by the prefix check below.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddItem();
                    break;
                case "COPY":
                    CopyItem();
                    break;
                case "PASTE":
                    PasteItemWithDialog();
                    break;
                case "REMOVE":
                    RemoveItem();
                    break;
                case "EDIT":
                    SelectedItem.EditItem();
                    // After the edit, the rebuild shows any name or link changes made during the
                    // edit.
                    RefreshCollection();
                    break;
                default:
                    break;
            }
            if (param.ToUpper().StartsWith("REPLACEBY"))
            {
                // Upper-casing the text changes only the hex letters of the Guid, which Guid.Parse
                // accepts. Example: "REPLACEBY" followed by a Guid string becomes just the Guid
                // once the prefix is stripped.
                var newId = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
                ReplaceItem(newId);
            }
        }

    }
}
