/*
 * Presents one locator zone of a template dialog as a bindable rectangle, converting between the
 * percentage region stored in the zone's settings and pixel positions on the displayed image. X,
 * Y, Width and Height scale the region by ImgWidth and ImgHeight. The Region* properties edit raw
 * percentages and write the same value into every zone in the parent dialog's SelectedItems.
 * Selection drives the fill and border colours, and Name keeps zone names unique across the shared
 * items list. TestZone runs the zone engine on CurrentImage for this zone alone, then calls
 * ShowTestResult, which subclasses override to report the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    /// <summary>
    /// Subclasses set Type and may replace X and Y. After the parameterless constructor, Settings,
    /// items and parent are null, so members that read them throw until they are assigned.
    /// </summary>
    public abstract class LocatorZoneItemViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Owning dialog. It supplies SinglePropertyVisibility, IsShowZoneNames and the
        /// SelectedItems list that the Region* setters write to.
        /// </summary>
        protected ZoneLocatorTemplateDialogViewModel parent;
        private bool _isSelected;

        private Point _connectorHotspot;
        private DelegateCommand _testZoneCommand;

        public LocatorZoneItemViewModel() { }

        /// <summary>
        /// imgWidth and imgHeight are the image's pixel size and are used to scale the percentage
        /// region. items is the sibling zone list used for the Name uniqueness check; it is stored
        /// by reference, so later changes to that list are seen here.
        /// </summary>
        public LocatorZoneItemViewModel(int imgWidth, int imgHeight, IZoneLocatorItem item, List<IZoneLocatorItem> items, string srcFile, ZoneLocatorTemplateDialogViewModel parent)
        {
            Settings = item;
            ImgWidth = imgWidth;
            ImgHeight = imgHeight;
            this.items = items;
            CurrentImage = srcFile;
            this.parent = parent;
        }

        public ZoneLocatorFieldTypes Type { get; set; }
        public string CurrentImage { get; set; }

        public IZoneLocatorItem Settings { get; set; }
        public List<IZoneLocatorItem> items { get; set; }

        public double ImgWidth { get; set; }

        public double ImgHeight { get; set; }

        public Visibility SinglePropertyVisibility => parent.SinglePropertyVisibility;

        /// <summary>
        /// Pixel left edge. LocX is a percentage of the image width, so with ImgWidth 800 and LocX
        /// 25 the getter returns 200.
        /// </summary>
        public virtual double X
        {
            get => ImgWidth / 100 * Settings.Region.LocX;
            set
            {
                // A negative position pins the zone to the left edge of the image.
                if (value < 0)
                {
                    Settings.Region.LocX = 0;
                    OnPropertyChanged("X");
                }
                else if (value / ImgWidth * 100 + Settings.Region.Width > 100)
                {
                    // The zone would cross the right edge, so it is placed flush against it. With
                    // Width 30 and a value that maps to 80%, LocX becomes 70.
                    Settings.Region.LocX = 100 - Settings.Region.Width;
                    OnPropertyChanged("X");
                }
                else
                {
                    // In range: a value of 200 px on an 800 px image stores LocX 25.
                    Settings.Region.LocX = value / ImgWidth * 100;
                    OnPropertyChanged("X");
                    OnPropertyChanged("RegionLocX");
                }
            }
        }

        public virtual double Y
        {
            // Same scaling and clamping as X, using ImgHeight, LocY and Height.
            get => ImgHeight / 100 * Settings.Region.LocY;
            set
            {
                if (value < 0)
                {
                    Settings.Region.LocY = 0;
                    OnPropertyChanged("Y");
                }
                else if (value / ImgHeight * 100 + Settings.Region.Height > 100)
                {
                    Settings.Region.LocY = 100 - Settings.Region.Height;
                    OnPropertyChanged("Y");
                }
                else
                {
                    Settings.Region.LocY = value / ImgHeight * 100;
                    OnPropertyChanged("Y");
                    OnPropertyChanged("RegionLocY");
                }
            }
        }

        /// <summary>
        /// This setter does no bounds check; the RegionWidth setter is the path that keeps LocX +
        /// Width within 100. ImgWidth must be non-zero, or the stored percentage becomes infinite
        /// or NaN.
        /// </summary>
        public double Width
        {
            get => ImgWidth / 100 * Settings.Region.Width;
            set
            {
                Settings.Region.Width = value / ImgWidth * 100;
                OnPropertyChanged("Width");
            }
        }

        public double Height
        {
            get => ImgHeight / 100 * Settings.Region.Height;
            set
            {
                Settings.Region.Height = value / ImgHeight * 100;
                OnPropertyChanged("Height");
            }
        }

        /// <summary>
        /// Selection overrides the type colour. The switch tests the settings interfaces in order,
        /// so a settings object that implements several of them gets the colour of the first match.
        /// </summary>
        public Color Color
        {
            get
            {
                if (IsSelected)
                {
                    return Colors.Green;
                }
                else
                {
                    switch (Settings)
                    {
                        case IZoneLocatorTextField:
                            return Colors.Coral;
                        case IZoneLocatorRegField:
                            return Colors.Cyan;
                        case IZoneLocatorOmrField:
                            return Colors.Blue;
                        case IZoneLocatorGroupField:
                            return Colors.Khaki;
                        default:
                            return Colors.Blue;
                    }
                }
            }
        }

        /// <summary>
        /// Null when the zone is not selected, so the border is only set while the zone is
        /// selected.
        /// </summary>
        public SolidColorBrush BorderColor
        {
            get
            {
                if (IsSelected)
                {
                    return new SolidColorBrush(Colors.Blue);
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Colour and border both depend on selection, so all three notifications are raised
        /// together. Assigning the current value again is ignored.
        /// </summary>
        public override bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value == _isSelected)
                    return;

                _isSelected = value;
                OnPropertyChanged("IsSelected");
                OnPropertyChanged("BorderColor");
                OnPropertyChanged("Color");
            }
        }

        /// <summary>
        /// A rename is accepted only if the name differs, is not blank, and no zone in items
        /// already has it (compared case-insensitively); otherwise the setter returns without
        /// raising a notification. Settings must implement ILocatorField, or the cast throws.
        /// </summary>
        public override string Name
        {
            get => ((ILocatorField)Settings).Name;
            set
            {
                if (value != ((ILocatorField)Settings).Name && !string.IsNullOrWhiteSpace(value) && !items.Any(p => ((ILocatorField)p).Name.Equals(value, StringComparison.InvariantCultureIgnoreCase)))
                {
                    ((ILocatorField)Settings).Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string ZoneName
        {
            get
            {
                // Returns null while the dialog hides zone names, so the label has no text.
                if (parent.IsShowZoneNames == false)
                {
                    return null;
                }
                else
                {
                    return ((ILocatorField)Settings).Name;
                }
            }
        }

        public string SearchablePages
        {
            get
            {
                return Settings.Region.SearchablePages;
            }
            set
            {
                if (value != Settings.Region.SearchablePages)
                {
                    Settings.Region.SearchablePages = value;
                    OnPropertyChanged("SearchablePages");
                }
            }
        }

        /// <summary>
        /// Held only in the view model, not in Settings, and notified on change.
        /// </summary>
        public Point ConnectorHotspot
        {
            get => _connectorHotspot;
            set
            {
                if (_connectorHotspot == value)
                    return;

                _connectorHotspot = value;
                OnPropertyChanged("ConnectorHotspot");
            }
        }

        /// <summary>
        /// A percentage edit applies to every selected zone, not just this one, so a
        /// multi-selection moves together. Each zone then raises its own notifications so that both
        /// its pixel and percentage bindings refresh.
        /// </summary>
        public double RegionLocX
        {
            get
            {
                return Settings.Region.LocX;
            }
            set
            {
                foreach (LocatorZoneItemViewModel item in parent.SelectedItems)
                {
                    item.Settings.Region.LocX = value;
                    // Keeps LocX + Width ≤ 100. Setting LocX to 80 on a zone 30 wide shrinks its
                    // width to 20.
                    if (item.Settings.Region.Width > 100 - value)
                    {
                        // Only this zone's width is cut; the other selected zones keep theirs.
                        item.Settings.Region.Width = 100 - value;
                        item.OnPropertyChanged("RegionWidth");
                        item.OnPropertyChanged("Width");
                    }
                    item.OnPropertyChanged("RegionLocX");
                    item.OnPropertyChanged("X");
                }
            }
        }

        /// <summary>
        /// Same fan-out and shrinking as RegionLocX, applied to LocY and Height.
        /// </summary>
        public double RegionLocY
        {
            get
            {
                return Settings.Region.LocY;
            }
            set
            {
                foreach (LocatorZoneItemViewModel item in parent.SelectedItems)
                {
                    item.Settings.Region.LocY = value;
                    if (item.Settings.Region.Height > 100 - value)
                    {
                        item.Settings.Region.Height = 100 - value;
                        item.OnPropertyChanged("RegionHeight");
                        item.OnPropertyChanged("Height");
                    }
                    item.OnPropertyChanged("RegionLocY");
                    item.OnPropertyChanged("Y");
                }
            }
        }

        /// <summary>
        /// Width never moves a zone. A selected zone without enough room keeps its old width; for
        /// example, a zone at LocX 70 rejects a width of 40. Notifications still fire for every
        /// selected zone, whether or not the value was accepted.
        /// </summary>
        public double RegionWidth
        {
            get
            {
                return Settings.Region.Width;
            }
            set
            {
                foreach (LocatorZoneItemViewModel item in parent.SelectedItems)
                {
                    if (value <= 100 - item.Settings.Region.LocX)
                    {
                        item.Settings.Region.Width = value;
                    }
                    item.OnPropertyChanged("RegionWidth");
                    item.OnPropertyChanged("Width");
                }
            }
        }

        /// <summary>
        /// Same per-zone check as RegionWidth, made against LocY.
        /// </summary>
        public double RegionHeight
        {
            get
            {
                return Settings.Region.Height;
            }
            set
            {
                foreach (LocatorZoneItemViewModel item in parent.SelectedItems)
                {
                    if (value <= 100 - item.Settings.Region.LocY)
                    {
                        item.Settings.Region.Height = value;
                    }
                    item.OnPropertyChanged("RegionHeight");
                    item.OnPropertyChanged("Height");
                }
            }
        }

        /// <summary>
        /// Created once and cached. The can-execute predicate disables testing for registration
        /// marks.
        /// </summary>
        public DelegateCommand TestZoneCommand
        {
            get
            {
                if (_testZoneCommand is null)
                {
                    _testZoneCommand = new DelegateCommand(obj =>
                   {
                       TestZone();
                   },
                       obj => Type != ZoneLocatorFieldTypes.Registration);
                }
                return _testZoneCommand;
            }
        }

        /// <summary>
        /// Runs recognition on CurrentImage with this zone as the only item. It passes no
        /// registration fields, no document process, no cleanup settings, and a region limited to
        /// page "1". ShowTestResult runs only if the engine call returns normally. Any exception,
        /// including one thrown by ShowTestResult, becomes an error popup that shows the exception
        /// message.
        /// </summary>
        internal virtual void TestZone()
        {
            // The token source is never cancelled here, so the test runs until the engine returns.
            CancellationTokenSource cancelSource = new CancellationTokenSource();

            try
            {
                ConsoleProgress<ProgressMessage> outputProgress = new ConsoleProgress<ProgressMessage>((data =>
                {
                    SendMessage(data);
                }));

                ZoneEngineAbbyy zoneRecogEngine = new ZoneEngineAbbyy(outputProgress, 0, cancelSource.Token);
                zoneRecogEngine.PerformZoneRecog(new List<WorkflowDocument>() { new WorkflowDocument(Path.GetFileName(CurrentImage), CurrentImage) }, new List<IZoneLocatorItem>() { Settings }, new List<IZoneLocatorRegField>(), (IDocumentProcess)null, (CleanupAdvancedSettings)null, new Region() { SearchablePages = "1" }, default(ValidationExportQualities));

                ShowTestResult();
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Resources.Message_Error_ZoneTest_Title, Resources.Message_Error_ZoneTest + ex.Message);
            }
        }

        protected void SendMessage(ProgressMessage data)
        {
        }

        protected virtual void ShowTestResult()
        {
        }
    }
}
