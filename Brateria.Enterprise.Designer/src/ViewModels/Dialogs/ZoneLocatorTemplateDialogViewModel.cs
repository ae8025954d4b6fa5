/*
 * Backs a WPF dialog for editing the zones of a zone locator on top of its template image. Each
 * registration field and each field of the locator becomes an item view model in Zones; a
 * registration field gets two items, a mark and the field itself, which share one settings object.
 * After construction, the collection handler copies every add to and removal from Zones into the
 * locator's Fields or RegistrationFields. As a result, every editing path (add commands, context
 * menu, paste, grid creation, delete) works by changing Zones only. VisibleZones is a filtered
 * copy rebuilt on each read from the show flags, and selection is held both in SelectedItem and in
 * the SelectedItems list.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using GAL = System.Drawing;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// Implements IDisposable so the Zones handler can be detached, and overrides
    /// ComposeContextMenu and RunContext to build and dispatch its context menu.
    /// </summary>
    public class ZoneLocatorTemplateDialogViewModel : Brateria.Enterprise.Common.UI.Gui.ObservableObjectWithContext, IDisposable
    {
        #region variables
        /// <summary>
        /// Visible shows the grid creation panel; while it is shown, both properties panels report
        /// Collapsed.
        /// </summary>
        private Visibility _createGridVisibility;
        /// <summary>
        /// Holds a reference to the copied item, not a copy; its settings are cloned only at paste
        /// time, so edits made between copy and paste are carried over.
        /// </summary>
        private LocatorZoneItemViewModel _copyItem;

        /// <summary>
        /// Grid size read by CreateGrid as the count of rows and columns of new zones.
        /// </summary>
        private int _numberOfRows;
        private int _numberOfColumns;

        private string _imgSrcPath;

        /// <summary>
        /// Created lazily by the Zones getter; the constructor reads Zones first, so later direct
        /// uses of _zones find it set.
        /// </summary>
        private RadObservableCollection<LocatorZoneItemViewModel> _zones;
        /// <summary>
        /// Reused instance that the VisibleZones getter clears and refills on every read.
        /// </summary>
        private RadObservableCollection<LocatorZoneItemViewModel> _visiblezones;
        /// <summary>
        /// Plain list, so adding or removing items raises no notification; methods that change it
        /// raise PropertiesVisibility and SinglePropertyVisibility themselves.
        /// </summary>
        private List<LocatorZoneItemViewModel> _selectedZones;
        private LocatorZoneItemViewModel _selectedItem;

        /// <summary>
        /// Per-kind filters for VisibleZones; the constructor sets the first five to true, and the
        /// zone names flag starts false.
        /// </summary>
        private bool _isShowRegZones;
        private bool _isShowTextZones;
        private bool _isShowOmrZones;
        private bool _isShowGroupZones;
        private bool _isShowZoneZones;
        private bool _isShowZoneNames;

        private DelegateCommand _createGridCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _addZoneRegCommand;
        private DelegateCommand _addZoneFieldTextCommand;
        private DelegateCommand _addZoneFieldOmrCommand;
        private DelegateCommand _addZoneFieldZonecommand;
        private DelegateCommand _addZoneGroupCommand;
        private DelegateCommand _deleteSelectedZonesCommand;
        #endregion variables

        /// <summary>
        /// Opens the template image of a zone locator and shows its fields and registration fields
        /// as zones, all kinds visible; later changes to Zones are written to the locator.
        /// </summary>
        public ZoneLocatorTemplateDialogViewModel(ZoneLocator locator, string imgSrcPath)
        {
            Locator = locator;
            // Setting the path loads ImgSrc, whose size is read a few lines below, so this
            // assignment must come before those reads.
            ImgSrcPath = imgSrcPath;
            _selectedZones = new List<LocatorZoneItemViewModel>();
            _createGridVisibility = Visibility.Collapsed;
            _isShowRegZones = _isShowTextZones = _isShowOmrZones = _isShowGroupZones = _isShowZoneZones = true;
            // BitmapImage Width and Height are in device-independent units and are truncated to
            // int here; 0 is used when ImgSrc is null.
            int width = (int)(ImgSrc?.Width ?? 0), height = (int)(ImgSrc?.Height ?? 0);
            // Snapshot of the registration fields typed as the item interface, handed to every
            // registration view model made in the loop.
            var regFields = Locator.RegistrationFields.Select(p => p as IZoneLocatorItem).ToList();
            foreach (var field in Locator.RegistrationFields)
            {
                // The mark is added before its field item, and the field item keeps a reference to
                // it so that deleting the field can also remove the mark.
                var mark = new LocatorZoneRegFieldMarkViewModel(width, height, field, regFields, imgSrcPath, this);
                Zones.Add(mark);
                Zones.Add(new LocatorZoneRegFieldViewModel(width, height, field, regFields, imgSrcPath, mark, this));
            }
            foreach (var field in Locator.Fields)
            {
                // The field's Type picks the view model; any type not listed, Text included, gets
                // a text field view model.
                Zones.Add(field.Type switch
                {
                    Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Omr => new LocatorZoneOmrFieldViewModel(width, height, field, Locator.Fields, imgSrcPath, this),
                    Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Barcode => new LocatorZoneBarcodeFieldViewModel(width, height, field, Locator.Fields, imgSrcPath, this),
                    Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Zone => new LocatorZoneZoneFieldViewModel(width, height, field, Locator.Fields, imgSrcPath, this),
                    Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Group => new LocatorZoneGroupViewModel(width, height, field, Locator.Fields, Locator.RegistrationFields, imgSrcPath, this),
                    _ => new LocatorZoneTextFieldViewModel(width, height, field, Locator.Fields, imgSrcPath, this)
                });
            }
            // Subscribed only after the initial fill, so the items built from the locator are not
            // added to its lists a second time.
            Zones.CollectionChanged += Zones_CollectionChanged;
        }

        #region properties

        #region general properties

        /// <summary>
        /// Point set from outside for the context menu; PasteSelectedObject places the pasted zone
        /// from it.
        /// </summary>
        public GAL.PointF ContextPointF { get; set; }

        public Visibility CreateGridVisibility
        {
            get { return _createGridVisibility; }
            // Also raises both properties panels' visibility, since they depend on this value.
            set
            {
                _createGridVisibility = value;
                OnPropertyChanged("CreateGridVisibility");
                OnPropertyChanged("PropertiesVisibility");
                OnPropertyChanged("SinglePropertyVisibility");
            }
        }

        public Visibility PropertiesVisibility
        {
            get
            {
                // Hidden while the grid panel is shown or while nothing is selected.
                if (_createGridVisibility != Visibility.Collapsed || !SelectedItems.Any())
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility SinglePropertyVisibility
        {
            get
            {
                // Needs exactly one selected item on top of a visible properties panel; two
                // selected items show the shared panel but not this one.
                if (PropertiesVisibility != Visibility.Visible || SelectedItems.Count != 1)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public int NumberOfRows
        {
            get { return _numberOfRows; }
            set
            {
                _numberOfRows = value;
                OnPropertyChanged("NumberOfRows");
            }
        }
        public int NumberOfColumns
        {
            get { return _numberOfColumns; }
            set
            {
                _numberOfColumns = value;
                OnPropertyChanged("NumberOfColumns");
            }
        }
               
        /// <summary>
        /// Semicolon-separated names; CreateGrid names the cell in row r, column c from entry r of
        /// RowPrefixes and entry c of ColSuffixes.
        /// </summary>
        public String RowPrefixes { get; set; }

        public String ColSuffixes { get; set; }

        /// <summary>
        /// Edited in place: the Zones handler adds settings to it and removes them from it.
        /// </summary>
        public ZoneLocator Locator { get; set; }

        public BitmapImage ImgSrc { get; set; }

        public String ImgSrcPath
        {
            get
            {
                return _imgSrcPath;
            }
            set
            {
                // A different path reloads the image, and the first assignment always loads
                // because the field starts null. The path is stored before loading, so after a
                // failed load, setting the same path again is ignored.
                if (_imgSrcPath == null || !_imgSrcPath.Equals(value))
                {
                    _imgSrcPath = value;
                    try
                    {
                        ImgSrc = new BitmapImage();
                        ImgSrc.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the file is not held
                        // open afterwards.
                        ImgSrc.CacheOption = BitmapCacheOption.OnLoad;
                        ImgSrc.UriSource = new Uri(value);
                        ImgSrc.EndInit();

                        // The notifications are raised only after a successful load.
                        OnPropertyChanged("ImgSrcPath");
                        OnPropertyChanged("ImgSrc");
                    }
                    catch(Exception ex)
                    {
                        // Any load failure, including a null or invalid path, ends in an error
                        // popup, and no exception leaves the setter.
                        Brateria.Enterprise.Common.UI.Gui.MessageHandler.SendPopupError(Brateria.Enterprise.Designer.Properties.Resources.Message_Error_ImageFormatInvalid_Title, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Holds every zone item, marks included; after construction, changing it changes the
        /// locator.
        /// </summary>
        public RadObservableCollection<LocatorZoneItemViewModel> Zones
        {
            get
            {
                if (_zones == null)
                {
                    _zones = new RadObservableCollection<LocatorZoneItemViewModel>();
                }
                return _zones;
            }
        }

        /// <summary>
        /// Rebuilt on every read: the list is cleared, then filled with the items of each kind
        /// whose flag is on, grouped in the order registration, OMR, text, group, zone.
        /// </summary>
        public RadObservableCollection<LocatorZoneItemViewModel> VisibleZones
        {
            get
            {
                if (_visiblezones == null)
                {
                    _visiblezones = new RadObservableCollection<LocatorZoneItemViewModel>();
                }
                _visiblezones.Clear();

                if (IsShowRegZones)
                {
                    // The mark and the field item of a registration field are shown or hidden
                    // together.
                    _visiblezones.AddRange(_zones.Where(p => p is LocatorZoneRegFieldMarkViewModel || p is LocatorZoneRegFieldViewModel));
                }
                if (IsShowOmrZones)
                {
                    _visiblezones.AddRange(_zones.Where(p => p is LocatorZoneOmrFieldViewModel));
                }
                if (IsShowTextZones)
                {
                    _visiblezones.AddRange(_zones.Where(p => p is LocatorZoneTextFieldViewModel));
                }
                if (IsShowGroupZones)
                {
                    _visiblezones.AddRange(_zones.Where(p => p is LocatorZoneGroupViewModel));
                }
                if (IsShowZoneZones)
                {
                    _visiblezones.AddRange(_zones.Where(p => p is LocatorZoneZoneFieldViewModel));
                }

                return _visiblezones;
            }
        }

        /// <summary>
        /// Keeps the locator in line with Zones; only the first item of an Add or Remove is
        /// handled, which matches the single-item Add and Remove calls made in this class.
        /// </summary>
        private void Zones_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Marks share their settings with a registration field item, which does the
                    // write; skipping marks stops the same settings from being added twice.
                    if (e.NewItems[0] is LocatorZoneRegFieldMarkViewModel)
                        return;

                    var newzoneAdd = ((LocatorZoneItemViewModel)e.NewItems[0]).Settings;
                    // Registration settings go to RegistrationFields, and all other settings go to
                    // Fields.
                    if (newzoneAdd is ZoneLocatorRegField)
                    {
                        Locator.RegistrationFields.Add(newzoneAdd as IZoneLocatorRegField);
                    }
                    else
                    {
                        Locator.Fields.Add(newzoneAdd);
                    }
                    // Falls into the Replace case so that VisibleZones is refreshed after every
                    // handled change.
                    goto case NotifyCollectionChangedAction.Replace;

                case NotifyCollectionChangedAction.Remove:
                    
                    // Same rule as for Add: removing a mark leaves the locator alone, and the
                    // removal of the field item takes out the settings.
                    if (e.OldItems[0] is LocatorZoneRegFieldMarkViewModel)
                        return;

                    var oldzoneAdd = ((LocatorZoneItemViewModel)e.OldItems[0]).Settings;
                    if (oldzoneAdd is ZoneLocatorRegField)
                    {
                        Locator.RegistrationFields.Remove(oldzoneAdd as IZoneLocatorRegField);
                    }
                    else
                    {
                        Locator.Fields.Remove(oldzoneAdd);
                    }
                    goto case NotifyCollectionChangedAction.Replace;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    OnPropertyChanged("VisibleZones");
                    break;
                // Move and any other action are not handled here and throw.
                default:
                    throw new Exception("Unhandled mailusers observablecollection action: " + e.Action.ToString());
            }
        }

        public List<LocatorZoneItemViewModel> SelectedItems
        {
            get
            {
                return _selectedZones;
            }
            set
            {
                // Reference comparison; assigning a new list raises SelectedItems but not the
                // visibility properties.
                if (_selectedZones != value)
                {
                    _selectedZones = value;
                    OnPropertyChanged("SelectedItems");
                }
            }
        }

        /// <summary>
        /// Picking a mark selects the registration field zone that shares its settings object.
        /// IsSelected and the two visibility notifications are applied even when the value does not
        /// change.
        /// </summary>
        public LocatorZoneItemViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem != value)
                {
                    if (value is LocatorZoneRegFieldMarkViewModel)
                    {
                        // First throws if no non-mark item shares the mark's settings, so a mark
                        // in Zones must always have its field item there too.
                        _selectedItem = Zones.First(p => p.Settings == value.Settings && !(p is LocatorZoneRegFieldMarkViewModel));
                    }
                    else
                    {
                        _selectedItem = value;
                    }
                    OnPropertyChanged("SelectedItem");
                    OnPropertyChanged("SelectedType");
                }

                // IsSelected is set only on the new item; the item selected before keeps its flag.
                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = true;
                }
                OnPropertyChanged("PropertiesVisibility");
                OnPropertyChanged("SinglePropertyVisibility");
            }
        }

        /// <summary>
        /// Each show flag raises VisibleZones, so the bound view reads a freshly filtered list.
        /// </summary>
        public Boolean IsShowRegZones
        {
            get
            {
                return _isShowRegZones;
            }
            set
            {
                _isShowRegZones = value;
                OnPropertyChanged("IsShowRegZones");
                OnPropertyChanged("VisibleZones");
            }
        }

        public Boolean IsShowTextZones
        {
            get
            {
                return _isShowTextZones;
            }
            set
            {
                _isShowTextZones = value;
                OnPropertyChanged("IsShowTextZones");
                OnPropertyChanged("VisibleZones");
            }
        }

        public Boolean IsShowOmrZones
        {
            get
            {
                return _isShowOmrZones;
            }
            set
            {
                _isShowOmrZones = value;
                OnPropertyChanged("IsShowOmrZones");
                OnPropertyChanged("VisibleZones");
            }
        }

        public Boolean IsShowGroupZones
        {
            get
            {
                return _isShowGroupZones;
            }
            set
            {
                _isShowGroupZones = value;
                OnPropertyChanged("IsShowGroupZones");
                OnPropertyChanged("VisibleZones");
            }
        }

        public Boolean IsShowZoneZones
        {
            get
            {
                return _isShowZoneZones;
            }
            set
            {
                _isShowZoneZones = value;
                OnPropertyChanged("IsShowZoneZones");
                OnPropertyChanged("VisibleZones");
            }
        }

        public Boolean IsShowZoneNames
        {
            get
            {
                return _isShowZoneNames;
            }
            set
            {
                _isShowZoneNames = value;
                OnPropertyChanged("IsShowZoneNames");

                // Raises ZoneName on every item so that each refreshes its label; _zones was
                // already created by the constructor.
                foreach (var item in _zones)
                {
                    item.OnPropertyChanged("ZoneName");
                }
            }
        }
        #endregion general properties

        #region Commands
        /// <summary>
        /// Each command is created on first read and then cached. CreateGrid relies on the two
        /// corner zones being selected.
        /// </summary>
        public DelegateCommand CreateGridCommand
        {
            get
            {
                if (_createGridCommand == null)
                {
                    _createGridCommand = new DelegateCommand(p =>
                    {
                        CreateGrid();
                    }, q =>
                    {
                        return true;
                    });
                }
                return _createGridCommand;
            }
        }

        /// <summary>
        /// Only hides the grid panel; zones already created stay.
        /// </summary>
        public DelegateCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new DelegateCommand(p =>
                    {
                        CancelCreateGrid();
                    }, q =>
                    {
                        return true;
                    });
                }
                return _cancelCommand;
            }
        }

        public DelegateCommand AddZoneRegCommand
        {
            get
            {
                if (_addZoneRegCommand == null)
                {
                    _addZoneRegCommand = new DelegateCommand(p =>
                    {
                        AddZoneReg();
                    }, q =>
                    {
                        // Registration, text, OMR and group adds are disabled when the locator
                        // marks zones only, while the zone add stays enabled, matching the context
                        // menu flags.
                        return Locator.IsZoneMarkingOnly == false;
                    });
                }
                return _addZoneRegCommand;
            }
        }

        public DelegateCommand AddZoneFieldTextCommand
        {
            get
            {
                if (_addZoneFieldTextCommand == null)
                {
                    _addZoneFieldTextCommand = new DelegateCommand(p =>
                    {
                        AddZoneFieldText();
                    }, q =>
                    {
                        return Locator.IsZoneMarkingOnly == false;
                    });
                }
                return _addZoneFieldTextCommand;
            }
        }

        public DelegateCommand AddZoneFieldOmrCommand
        {
            get
            {
                if (_addZoneFieldOmrCommand == null)
                {
                    _addZoneFieldOmrCommand = new DelegateCommand(p =>
                    {
                        AddZoneFieldOmr();
                    }, q =>
                    {
                        return Locator.IsZoneMarkingOnly == false;
                    });
                }
                return _addZoneFieldOmrCommand;
            }
        }

        public DelegateCommand AddZoneFieldZoneCommand
        {
            get
            {
                if (_addZoneFieldZonecommand == null)
                {
                    _addZoneFieldZonecommand = new DelegateCommand(p =>
                    {
                        AddZoneFieldZone();
                    }, q =>
                    {
                        return true;
                    });
                }
                return _addZoneFieldZonecommand;
            }
        }

        public DelegateCommand AddZoneGroupCommand
        {
            get
            {
                if (_addZoneGroupCommand == null)
                {
                    _addZoneGroupCommand = new DelegateCommand(p =>
                    {
                        AddZoneGroup();
                    }, q =>
                    {
                        return Locator.IsZoneMarkingOnly == false;
                    });
                }
                return _addZoneGroupCommand;
            }
        }
        
        /// <summary>
        /// Marks in the selection are skipped by DeleteSelectedZones.
        /// </summary>
        public DelegateCommand DeleteSelectedZonesCommand
        {
            get
            {
                if (_deleteSelectedZonesCommand == null)
                {
                    _deleteSelectedZonesCommand = new DelegateCommand(p =>
                    {
                        DeleteSelectedZones();
                    }, q =>
                    {
                        return true;
                    });
                }
                return _deleteSelectedZonesCommand;
            }
        }
        #endregion COmmands
        #endregion properties

        #region functions
        /// <summary>
        /// Adds a fixed zone with a unique name and selects it; the Zones handler then puts its
        /// settings in Locator.Fields.
        /// </summary>
        private void AddZoneFieldZone()
        {
            var newzone = new ZoneLocatorZoneField();
            int cntZone = Locator.Fields.Count + 1;
            newzone.Name = "<ZoneFixed " + cntZone.ToString() + ">";
            // Names are checked case-insensitively against Fields only. Example: with 3 fields and
            // "<ZoneFixed 4>" taken, the first loop pass sets "<ZoneFixed 4>" again and raises the
            // counter to 5, and the second pass tries "<ZoneFixed 5>".
            while (Locator.Fields.Any(p => p.Name.Equals(newzone.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                newzone.Name = "<ZoneFixed " + cntZone++.ToString() + ">";
            }

            // SelectedItem is assigned while the argument is evaluated, so selection notifications
            // come first and the Zones handler writes the settings to the locator afterwards.
            Zones.Add(SelectedItem = new LocatorZoneZoneFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
        }

        /// <summary>
        /// A given fieldName becomes the name as it is, wrapped in angle brackets, with no
        /// uniqueness check; every call in this class passes none.
        /// </summary>
        private void AddZoneFieldOmr(string fieldName = null)
        {
            var newzone = new ZoneLocatorOmrField();
            int cntZone = Locator.Fields.Count + 1;
            if (fieldName != null)
            {
                newzone.Name = "<" + fieldName + ">";
            }
            else
            {
                newzone.Name = "<ZoneOmr " + cntZone.ToString() + ">";
            }
            if (fieldName == null)
            {
                while (Locator.Fields.Any(p => p.Name.Equals(newzone.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    newzone.Name = "<ZoneOmr " + cntZone++.ToString() + ">";
                }
            }

            Zones.Add(SelectedItem = new LocatorZoneOmrFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
        }

        /// <summary>
        /// Same naming rule as the OMR add, with the "&lt;ZoneText n&gt;" pattern and a check
        /// against Fields only.
        /// </summary>
        private void AddZoneFieldText(string fieldName = null)
        {
            var newzone = new ZoneLocatorTextField();
            int cntZone = Locator.Fields.Count + 1;
            if (fieldName != null)
            {
                newzone.Name = "<" + fieldName + ">";
            }
            else
            {
                newzone.Name = "<ZoneText " + cntZone.ToString() + ">";
            }
            if (fieldName == null)
            {
                while (Locator.Fields.Any(p => p.Name.Equals(newzone.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    newzone.Name = "<ZoneText " + cntZone++.ToString() + ">";
                }
            }

            Zones.Add(SelectedItem = new LocatorZoneTextFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
        }

        private void AddZoneGroup()
        {
            var newzone = new ZoneLocatorGroupField();
            int cntZone = Locator.Fields.Count + 1;
            newzone.Name = "<ZoneGroup " + cntZone.ToString() + ">";
            while (Locator.Fields.Any(p => p.Name.Equals(newzone.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                newzone.Name = "<ZoneGroup " + cntZone++.ToString() + ">";
            }

            // Group view models also receive the registration fields, unlike the other field
            // kinds.
            Zones.Add(SelectedItem = new LocatorZoneGroupViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.Fields, Locator.RegistrationFields, ImgSrcPath, this) as LocatorZoneItemViewModel);
        }

        private void AddZoneReg()
        {
            var newzone = new ZoneLocatorRegField();
            int cntZone = Locator.RegistrationFields.Count + 1;
            newzone.Name = "<ZoneReg " + cntZone.ToString() + ">";
            // Uniqueness is checked only against RegistrationFields, so a registration name may
            // repeat a field name.
            while (Locator.RegistrationFields.Any(p => p.Name.Equals(newzone.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                newzone.Name = "<ZoneReg " + cntZone++.ToString() + ">";
            }

            // The list handed to both view models is taken before the new settings reach
            // RegistrationFields, so it does not contain the new field.
            var regmark = new LocatorZoneRegFieldMarkViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.RegistrationFields.Select(p => p as IZoneLocatorItem).ToList(), ImgSrcPath, this) as LocatorZoneItemViewModel;
            // The mark goes in first and is ignored by the Zones handler; adding the field item
            // next puts the settings in RegistrationFields.
            Zones.Add(regmark);
            Zones.Add(SelectedItem = new LocatorZoneRegFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newzone, Locator.RegistrationFields.Select(p => p as IZoneLocatorItem).ToList(), ImgSrcPath, regmark as LocatorZoneRegFieldMarkViewModel, this) as LocatorZoneItemViewModel);
        }

        private void DeleteSelectedZones()
        {
            // Iterating SelectedItems is allowed here because only _zones changes inside the loop.
            foreach (var item in SelectedItems)
            {
                if (item is LocatorZoneRegFieldMarkViewModel)
                {
                    //do not delete
                }
                else
                {
                    if (item is LocatorZoneRegFieldViewModel)
                    {
                        // Removes the mark first so that no mark is left without its field; the
                        // handler skips the mark, and removing the field item then drops the
                        // settings from RegistrationFields.
                        _zones.Remove((item as LocatorZoneRegFieldViewModel).MarkVm);
                    }
                    _zones.Remove(item);
                }
            }

            SelectedItems.Clear();
            // Setting null already raises the two visibility properties; they are raised again
            // just after.
            SelectedItem = null;

            OnPropertyChanged("PropertiesVisibility");
            OnPropertyChanged("SinglePropertyVisibility");
        }

        /// <summary>
        /// Selects every item whose Type matches that of the first selected item and clears
        /// IsSelected on all others; it needs at least one selected item, and the menu enables it
        /// only with exactly one.
        /// </summary>
        private void SelectAllSameObjects()
        {
            var type = SelectedItems[0].Type;
            SelectedItems.Clear();
            foreach (var item in Zones)
            {
                if (item.Type == type)
                {
                    SelectedItems.Add(item);
                    item.IsSelected = true;
                }
                else
                {
                    item.IsSelected = false;
                }
            }

            OnPropertyChanged("PropertiesVisibility");
            OnPropertyChanged("SinglePropertyVisibility");
        }

        /// <summary>
        /// Marks are selected as well as field items.
        /// </summary>
        private void SelectAllObjects()
        {
            SelectedItems.Clear();
            foreach (var item in Zones)
            {
                SelectedItems.Add(item);
                item.IsSelected = true;
            }

            OnPropertyChanged("PropertiesVisibility");
            OnPropertyChanged("SinglePropertyVisibility");
        }

        /// <summary>
        /// Replaces two selected corner zones with a NumberOfRows by NumberOfColumns grid of zones
        /// of the top-left corner's size, spread evenly between the corners. It needs two selected
        /// items; the context menu offers it only for exactly two, both Text or both OMR.
        /// </summary>
        private void CreateGrid()
        {
            // Empty or missing RowPrefixes stops the method before any zone is touched.
            if (string.IsNullOrEmpty(RowPrefixes))
                return;

            var list = new List<LocatorZoneItemViewModel>();
            var topleftZone = SelectedItems[0];
            var bottomRightZone = SelectedItems[1];
            // The corners are swapped when the second one is above or to the left of the first.
            if (bottomRightZone.RegionLocY < topleftZone.RegionLocY
                || bottomRightZone.RegionLocX < topleftZone.RegionLocX)
            {
                topleftZone = SelectedItems[1];
                bottomRightZone = SelectedItems[0];
            }
            // RowPrefixes needs at least NumberOfRows entries and ColSuffixes at least
            // NumberOfColumns entries. Otherwise no grid is created and the corner zones stay.
            var prefixes = RowPrefixes.Split(';');
            // A null ColSuffixes splits into one empty entry, so a single column passes the check
            // and its names end in an underscore.
            var suffixes = (ColSuffixes ?? string.Empty).Split(';');
            if (prefixes.Length < _numberOfRows || suffixes.Length < _numberOfColumns)
                return;
            // Example: corners at X 100, Y 200 and X 400, Y 500 with 4 rows and 3 columns give a
            // horizontal step of 150 and a vertical step of 100, so cells sit at X 100, 250, 400
            // and Y 200, 300, 400, 500. A single row or column uses step 0 and stays on the
            // top-left corner.
            var stepHor = _numberOfColumns > 1 ? (bottomRightZone.RegionLocX - topleftZone.RegionLocX) / (_numberOfColumns-1) : 0;
            var stepVert = _numberOfRows > 1 ? (bottomRightZone.RegionLocY - topleftZone.RegionLocY) / (_numberOfRows-1) : 0;

            // Removing the corners goes through the Zones handler, which takes their settings out
            // of the locator; the corner objects are still read for position and size below.
            _zones.Remove(topleftZone);
            _zones.Remove(bottomRightZone);

            ZoneLocatorItem oldzone = null;            
            for (int r = 0; r < _numberOfRows; r++)
            {
                double locy = topleftZone.RegionLocY + (r * stepVert);
                for (int c = 0; c < _numberOfColumns; c++)
                {
                    //deselect previous vm
                    SelectedItems.Clear();

                    double locx = topleftZone.RegionLocX + (c * stepHor);

                    //create clone or create new
                    switch (topleftZone.Type)
                    {
                        case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Text:
                            // Text cells are new text fields with default settings; only the name,
                            // position and size come from the corner.
                            AddZoneFieldText();
                            break;
                        case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Omr:
                            // OMR cells clone the corner's settings, so its other OMR options
                            // carry over to each cell.
                            oldzone = (topleftZone.Settings as ZoneLocatorOmrField).Clone();
                            Zones.Add(new LocatorZoneOmrFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, oldzone as ZoneLocatorOmrField, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
                            break;

                    }
                    // The cell just added is the last item in Zones.
                    LocatorZoneItemViewModel vm = Zones.Last();
                    SelectedItems.Add(vm);
                    list.Add(vm);

                    // Example: RowPrefixes "A;B" and ColSuffixes "1;2;3" name row 0 as A_1, A_2,
                    // A_3 and row 1 as B_1, B_2, B_3, replacing the generated name.
                    vm.Name = prefixes[r] + "_" + suffixes[c];
                    vm.RegionLocX = locx;
                    vm.RegionLocY = locy;
                    vm.Width = topleftZone.Width;
                    vm.Height = topleftZone.Height;
                }
            }

            //select all new vms
            SelectedItems.Clear();
            // Leaves every new cell selected, with IsSelected set so the view shows the selection.
            SelectedItems.AddRange(list);
            list.ForEach(p => p.IsSelected = true);
        }

        private void CancelCreateGrid()
        {
            //cancel
            CreateGridVisibility = Visibility.Collapsed;
        }

        private void CopySelectedObject()
        {
            // Clears any earlier copy first, so copying with nothing selected leaves Paste
            // disabled.
            _copyItem = null;
            if (SelectedItem == null)
                return;
            _copyItem = _selectedItem;
        }

        private void PasteSelectedObject()
        {
            if (_copyItem == null)
                return;

            // The clone is named "<Zone n>", unique across both the registration and field lists,
            // with the same loop as the add methods.
            var newObject = (_copyItem.Settings as ZoneLocatorItem).Clone();
            var list = Locator.RegistrationFields.Union(Locator.Fields).ToList(); 
            int cntZone = list.Count + 1;
            newObject.Name = "<Zone " + cntZone.ToString() + ">";
            while (list.Any(p => p.Name.Equals(newObject.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                newObject.Name = "<Zone " + cntZone++.ToString() + ">";
            }
            // Example: a ContextPointF of (0.25, 0.4) gives LocX 25 and LocY 40.
            newObject.Region.LocX = (double)(this.ContextPointF.X * 100);
            newObject.Region.LocY = (double)(this.ContextPointF.Y * 100);

            // The copied item's Type picks the view model; a registration paste adds a mark and
            // field pair in the same order as AddZoneReg.
            switch (_copyItem.Type)
            {
                case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Text:
                    Zones.Add(SelectedItem = new LocatorZoneTextFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
                    break;
                case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Omr:
                    Zones.Add(SelectedItem = new LocatorZoneOmrFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
                    break;
                case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Group:
                    Zones.Add(SelectedItem = new LocatorZoneGroupViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject, Locator.Fields, Locator.RegistrationFields, ImgSrcPath, this) as LocatorZoneItemViewModel);
                    break;
                case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Registration:
                    var regmark = new LocatorZoneRegFieldMarkViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject as IZoneLocatorRegField, Locator.RegistrationFields.Select(p => p as IZoneLocatorItem).ToList(), ImgSrcPath, this) as LocatorZoneItemViewModel;
                    Zones.Add(regmark);
                    Zones.Add(SelectedItem = new LocatorZoneRegFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject as IZoneLocatorRegField, Locator.RegistrationFields.Select(p => p as IZoneLocatorItem).ToList(), ImgSrcPath, regmark as LocatorZoneRegFieldMarkViewModel, this) as LocatorZoneItemViewModel);

                    break;
                case Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Zone:
                    Zones.Add(SelectedItem = new LocatorZoneZoneFieldViewModel((int)ImgSrc.Width, (int)ImgSrc.Height, newObject, Locator.Fields, ImgSrcPath, this) as LocatorZoneItemViewModel);
                    break;
                // Types with no case here throw. Copying one is still allowed by the menu, but
                // pasting it fails.
                default:
                    throw new Exception("Unhandled zone type: " + _copyItem.Type.ToString());
            }
        }
        #endregion

        #region overrides 

        /// <summary>
        /// Unsubscribes first so that later changes to Zones no longer reach the locator, then
        /// drops the image reference and forces a collection before the base disposal.
        /// </summary>
        public void Dispose()
        {
            Zones.CollectionChanged -= Zones_CollectionChanged;
            if (ImgSrc != null)
            {
                ImgSrc = null;
                System.GC.Collect();
            }
            base.Dispose();
        }

        /// <summary>
        /// Falls back to Text when nothing is selected.
        /// </summary>
        public Brateria.Enterprise.Common.ZoneLocatorFieldTypes SelectedType => SelectedItem != null ? SelectedItem.Type : Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Text;

        public override void ComposeContextMenu()
        {
            // Rebuilt from the current state each time the menu is composed; each item's flag
            // enables it, and the command strings are the ones RunContext matches.
            ContextMenuItems.Clear();

            var addmenu = new ContextMenuItem("ADD", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Add, RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.plus.png");

            addmenu.SubItems.Add(new ContextMenuItem("ADDFIELDREG", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_RegistrationField, RunContextCommand, !Locator.IsZoneMarkingOnly, @"/Brateria.Enterprise.Designer;component/Images/a.fieldregistration.png"));
            addmenu.SubItems.Add(new ContextMenuItem("ADDFIELDOMR", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Checkmark, RunContextCommand, !Locator.IsZoneMarkingOnly, @"/Brateria.Enterprise.Designer;component/Images/a.fieldcheckmark.png"));
            addmenu.SubItems.Add(new ContextMenuItem("ADDFIELDZONE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_TextZone, RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.fieldzone.png"));
            addmenu.SubItems.Add(new ContextMenuItem("ADDFIELDTEXT", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_TextField, RunContextCommand, !Locator.IsZoneMarkingOnly, @"/Brateria.Enterprise.Designer;component/Images/a.fieldtext.png"));            
            addmenu.SubItems.Add(new ContextMenuItem("ADDFIELDGROUP", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_GroupZone, RunContextCommand, !Locator.IsZoneMarkingOnly, @"/Brateria.Enterprise.Designer;component/Images/a.group.png"));

            ContextMenuItems.Add(addmenu);

            var selectmenu = new ContextMenuItem("SELECT", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Select, RunContextCommand, true);
            selectmenu.SubItems.Add(new ContextMenuItem("SELECTALLSAME", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_SelectAllSame, RunContextCommand, SelectedItems.Count == 1));
            selectmenu.SubItems.Add(new ContextMenuItem("SELECTALLOBJECTS", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_SelectAllObjects, RunContextCommand, true));

            ContextMenuItems.Add(selectmenu);
            // The grid is offered only for exactly two selected items of the same type, Text or
            // OMR, the two types whose cells CreateGrid builds.
            var gridVisibility = SelectedItems.Count == 2
                && SelectedItems[0].Type == SelectedItems[1].Type
                && (SelectedItems[0].Type == Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Omr
                || SelectedItems[0].Type == Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Text);
            ContextMenuItems.Add(new ContextMenuItem("CREATEGRID", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_CreateGrid, RunContextCommand, gridVisibility) );
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Copy, RunContextCommand, SelectedItems.Count() == 1, @"/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(new ContextMenuItem("PASTE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Paste, RunContextCommand, _copyItem != null, @"/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Remove, RunContextCommand, SelectedItems.Any(), @"/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // Test needs one selected item and a non-null SelectedItem that is neither a
            // registration nor a file path field.
            ContextMenuItems.Add(new ContextMenuItem("TEST",Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_TestZone, RunContextCommand, SelectedItems.Count() == 1 && SelectedItem != null && SelectedItem.Type != Brateria.Enterprise.Common.ZoneLocatorFieldTypes.Registration && SelectedItem.Type != Brateria.Enterprise.Common.ZoneLocatorFieldTypes.FilePath, @"/Brateria.Enterprise.Designer;component/Images/a.execute.png"));
        }

        protected override void RunContext(String param)
        {
            // Matching is on the upper-cased string; strings with no case here, such as the ADD
            // and SELECT parents, do nothing.
            switch(param.ToUpper())
            {
                case "ADDFIELDREG":
                    AddZoneReg();
                    break;
                case "ADDFIELDOMR":
                    AddZoneFieldOmr();
                    break;
                case "ADDFIELDTEXT":
                    AddZoneFieldText();
                    break;
                case "ADDFIELDZONE":
                    AddZoneFieldZone();
                    break;
                case "ADDFIELDGROUP":
                    AddZoneGroup();
                    break;
                case "COPY":
                    CopySelectedObject();
                    break;
                case "PASTE":
                    PasteSelectedObject();
                    break;
                case "REMOVE":
                    DeleteSelectedZones();
                    break;
                case "SELECTALLOBJECTS":
                    SelectAllObjects();
                    break;
                case "SELECTALLSAME":
                    SelectAllSameObjects();
                    break;
                case "CREATEGRID":
                    // Only shows the grid panel; CreateGridCommand, run from that panel, does the
                    // work.
                    CreateGridVisibility = Visibility.Visible;
                    break;
                case "TEST":
                    // Relies on the menu flag, which requires a non-null SelectedItem.
                    SelectedItem.TestZone();
                    break;

            }
        }
        
        #endregion overrides
    }
}
