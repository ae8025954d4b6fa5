/*
 * Backs the editors of annotation profiles. Every property reads or writes a field of the
 * BaseAnnotationSettings behind SelectedProfile and raises a change notification, so the profile
 * object holds all the state. Rotation is exposed both as degrees and as an enum mapped over the
 * four right angles. Enum-derived lists supply the selectable values, and a lazily created command
 * opens a dialog for the counter file. An override picks a PDF test file, and ComposeContextMenu
 * appends a submenu of annotation field placeholders handled by RunContextCommand.
 */
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels
{
    public abstract class BaseAnnotationViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Created on the first read of BrowseCounterFileCommand and reused afterwards.
        /// </summary>
        private DelegateCommand _browseCounterFileCommand;
        public BaseAnnotationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        { }

        public BaseAnnotationSettings BaseSettings
        {
            // Casts on each read, so SelectedProfile must be a BaseAnnotationSettings or a
            // subclass; otherwise every property below throws InvalidCastException.
            get { return (BaseAnnotationSettings)SelectedProfile; }
            set
            {
                // Swapping the profile changes what every other property reads, because none of
                // them keeps its own copy.
                SelectedProfile = value;
                OnPropertyChanged("");
            }
        }
        public int Rotation
        {
            get
            {
                return BaseSettings.Rotation;
            }
            set
            {
                // Stored in degrees and shared with RotationEnum. This setter notifies only
                // "Rotation" and RotationEnum's setter only "RotationEnum", so a view bound to
                // both sees just the one it set update.
                BaseSettings.Rotation = value;
                OnPropertyChanged("Rotation");
            }
        }
        public int MarginBottom
        {
            get
            {

                return BaseSettings.MarginBottom;
            }
            set
            {
                BaseSettings.MarginBottom = value;
                OnPropertyChanged("MarginBottom");
            }
        }
        public int MarginTop
        {
            set
            {
                BaseSettings.MarginTop = value;
                OnPropertyChanged("MarginTop");
            }
            get
            {
                return BaseSettings.MarginTop;
            }
        }
        public int MarginLeft
        {
            get
            {
                return BaseSettings.MarginLeft;
            }
            set
            {
                BaseSettings.MarginLeft = value;
                OnPropertyChanged("MarginLeft");
            }
        }
        public int MarginRight
        {
            get
            {
                return BaseSettings.MarginRight;
            }
            set
            {
                BaseSettings.MarginRight = value;
                OnPropertyChanged("MarginRight");
            }
        }
        public BaseAnnotationSettings.Rotations RotationEnum
        {
            get
            {
                // Only exact right angles map to a member. Any other stored value, for example 45,
                // reads as Rotate0 while the settings keep 45.
                switch (BaseSettings.Rotation)
                {
                    case 0:
                        return BaseAnnotationSettings.Rotations.Rotate0;
                    case 90:
                        return BaseAnnotationSettings.Rotations.Rotate90;
                    case 180:
                        return BaseAnnotationSettings.Rotations.Rotate180;
                    case 270:
                        return BaseAnnotationSettings.Rotations.Rotate270;
                    default:
                        return BaseAnnotationSettings.Rotations.Rotate0;
                }
            }

            set
            {
                // Maps back to degrees, so Rotate180 gives 180. A value outside the four named
                // members, such as a cast integer, leaves the stored rotation unchanged.
                BaseSettings.Rotation = value == BaseAnnotationSettings.Rotations.Rotate0 ? 0 :
                                        value == BaseAnnotationSettings.Rotations.Rotate90 ? 90 :
                                        value == BaseAnnotationSettings.Rotations.Rotate180 ? 180 :
                                        value == BaseAnnotationSettings.Rotations.Rotate270 ? 270 :
                                        BaseSettings.Rotation;
                // Raised even when the value matched no member and the stored rotation stayed the
                // same.
                OnPropertyChanged("RotationEnum");

            }
        }
        public PageLocations PageLocation
        {
            get { return BaseSettings.PageLocation; }
            set
            {
                BaseSettings.PageLocation = value;
                OnPropertyChanged("PageLocation");
            }
        }
        public DocumentLocations DocumentLocation
        {
            get { return BaseSettings.DocumentLocation; }
            set
            {
                BaseSettings.DocumentLocation = value;
                OnPropertyChanged("DocumentLocation");
            }
        }
        public string AnnotationText
        {
            get { return BaseSettings.AnnotationText; }
            set
            {
                BaseSettings.AnnotationText = value;
                OnPropertyChanged("AnnotationText");
            }
        }
        public float Height
        {
            get { return BaseSettings.Height; }
            set
            {
                BaseSettings.Height = value;
                OnPropertyChanged("Height");
            }
        }
        public float Width
        {
            get { return BaseSettings.Width; }
            set
            {
                BaseSettings.Width = value;
                OnPropertyChanged("Width");
            }
        }
        public int LocX
        {
            get { return BaseSettings.LocX; }
            set
            {
                BaseSettings.LocX = value;
                OnPropertyChanged("LocX");
            }
        }
        public int LocY
        {
            get { return BaseSettings.LocY; }
            set
            {
                BaseSettings.LocY = value;
                OnPropertyChanged("LocY");
            }
        }

        public int BorderTop
        {
            get { return BaseSettings.BorderTop; }
            set
            {
                BaseSettings.BorderTop = value;
                OnPropertyChanged("BorderTop");
            }
        }
        public int BorderLeft
        {
            get { return BaseSettings.BorderLeft; }
            set
            {
                BaseSettings.BorderLeft = value;
                OnPropertyChanged("BorderLeft");
            }
        }
        public int BorderRight
        {
            get { return BaseSettings.BorderRight; }
            set
            {
                BaseSettings.BorderRight = value;
                OnPropertyChanged("BorderRight");
            }
        }
        public int BorderBottom
        {
            get { return BaseSettings.BorderBottom; }
            set
            {
                BaseSettings.BorderBottom = value;
                OnPropertyChanged("BorderBottom");
            }
        }
        /// <summary>
        /// Stored as given; BrowseCounterFile also reads this value to choose the dialog's starting
        /// folder.
        /// </summary>
        public String CounterFileName
        {
            get { return BaseSettings.CounterFileName; }
            set
            {
                BaseSettings.CounterFileName = value;
                OnPropertyChanged("CounterFileName");
            }
        }
        public bool CounterFileAddMissingKey
        {
            get { return BaseSettings.CounterFileAddMissingKey; }
            set
            {
                BaseSettings.CounterFileAddMissingKey = value;
                OnPropertyChanged("CounterFileAddMissingKey");
            }
        }
        public int CounterFileValueLength
        {
            // Backed by CounterFileMinValueLength, so the settings field name differs from this
            // property's name.
            get { return BaseSettings.CounterFileMinValueLength; }
            set
            {
                BaseSettings.CounterFileMinValueLength = value;
                OnPropertyChanged("CounterFileValueLength");
            }
        }
        public String CounterFileExtractionFieldName
        {
            get
            {
                // Returns the list entry that equals the stored name ignoring case, so the list's
                // own spelling is what comes back. A blank stored name or no matching entry gives
                // null.
                return ExtractionFieldNamesList.FirstOrDefault(p => !String.IsNullOrWhiteSpace(BaseSettings.CounterFileExtractionFieldName) && p.Equals(BaseSettings.CounterFileExtractionFieldName, StringComparison.InvariantCultureIgnoreCase));
            }
            set
            {
                // Writes and notifies only on a real change. String != is an ordinal,
                // case-sensitive comparison, so changing "a" to "A" still counts as a change.
                if (value != BaseSettings.CounterFileExtractionFieldName)
                {
                    BaseSettings.CounterFileExtractionFieldName = value;
                    OnPropertyChanged("CounterFileExtractionFieldName");
                }
            }
        }

        public List<string> ExtractionFieldNamesList
        {
            get
            {
                List<string> names = new List<string>();
                return names.Distinct().ToList();
            }
        }

        public AnnotationCounterOptions CounterOption
        {
            get { return BaseSettings.CounterOption; }
            set
            {
                BaseSettings.CounterOption = value;
                OnPropertyChanged("CounterOption");
            }
        }
        public CounterFileTypes CounterFileType
        {
            get { return BaseSettings.CounterFileType; }
            set
            {
                BaseSettings.CounterFileType = value;
                OnPropertyChanged("CounterFileType");
                // ExtractionFieldVisibility is derived from the counter file type, so it must be
                // re-announced whenever the type changes.
                OnPropertyChanged("ExtractionFieldVisibility");
            }
        }

        public Visibility ExtractionFieldVisibility
        {
            get
            {
                // Visible for every counter file type except the enum's default, whose underlying
                // value is zero. Collapsed also frees the layout space the control would take.
                return CounterFileType != default(CounterFileTypes) ?
                    Visibility.Visible :
                    Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each list is rebuilt from EnumHelper on every read, for binding. Inside this class a
        /// name such as CounterFileTypes means the enum in type positions, as in
        /// default(CounterFileTypes) above, and the list property in expressions.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> AnnotationCounterOptions
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<AnnotationCounterOptions>(); }
        }
        public IEnumerable<KeyValuePair<string, string>> CounterFileTypes
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<CounterFileTypes>(); }
        }
        public IEnumerable<KeyValuePair<string, string>> DocumentLocations
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<DocumentLocations>(); }
        }
        public IEnumerable<KeyValuePair<string, string>> PageLocations
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<PageLocations>(); }
        }

        public IEnumerable<KeyValuePair<string, string>> RotationsList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<BaseAnnotationSettings.Rotations>(); }
        }

        public DelegateCommand BrowseCounterFileCommand
        {
            get
            {
                // Built once and cached. Its can-execute delegate always returns true, so the
                // command is never disabled.
                if (_browseCounterFileCommand == null)
                {
                    _browseCounterFileCommand = new DelegateCommand(
                        p =>
                        {
                            BrowseCounterFile();
                            return;
                        },
                        p =>
                        {
                            return true;
                        });
                }
                return _browseCounterFileCommand;
            }
        }
        private void BrowseCounterFile()
        {
            // A new handler is configured for each call, with a text-file filter and extension.
            BrowseHandler handler = new BrowseHandler();
            handler.DefaultExtension = ".txt";
            handler.DefaultFilter = "Text documents (.txt)|*.txt";
            // Starts the dialog in the current counter file's folder only when a name is set and
            // that folder exists; a file inside a Counters folder, for example, opens the dialog
            // in that folder.
            if (!String.IsNullOrWhiteSpace(CounterFileName) && Directory.Exists(Path.GetDirectoryName(CounterFileName)))
                handler.InitialDirectory = Path.GetDirectoryName(CounterFileName);

            // Only a confirmed choice replaces CounterFileName, and it goes through the setter so
            // the change is announced. Cancelling keeps the old value.
            if (handler.OpenFileDialog())
                CounterFileName = handler.SelectedLocation;
        }
        protected override void BrowseTestFile()
        {
            // Same pattern as BrowseCounterFile, but filtered to PDF and writing TestFileName; no
            // default extension is set here.
            BrowseHandler handler = new BrowseHandler();
            handler.DefaultFilter = "pdf documents (.pdf)|*.pdf";
            if (!String.IsNullOrWhiteSpace(TestFileName) && Directory.Exists(Path.GetDirectoryName(TestFileName)))
                handler.InitialDirectory = Path.GetDirectoryName(TestFileName);

            if (handler.OpenFileDialog())
                TestFileName = handler.SelectedLocation;
        }


        public override void ComposeContextMenu()
        {
            // All four base flags are false, and the annotation field entries are appended after
            // the base items.
            ComposeContextMenuFields(false, false, false, false);

            ContextMenuItems.Add(new ContextMenuItem(true));
            // The parent item has no command of its own; the cast to DelegateCommand selects the
            // constructor overload for a null command.
            ContextMenuItem itemFields = new ContextMenuItem("FIELDSANNOTATION", Properties.Resources.Message_AnnotationFields, (DelegateCommand)null, true);
            // Adds one entry per CEFieldsAnnotation pair, with id FIELDSANNOTATION{value} and
            // caption {value}. For example, a value Page gives id FIELDSANNOTATION{Page} shown as
            // {Page}. All entries route to RunContextCommand.
            foreach (KeyValuePair<string, string> item in EnumHelper.GetAllValuesAndDescriptions<CEFieldsAnnotation>())
                itemFields.SubItems.Add(new ContextMenuItem("FIELDSANNOTATION{" + item.Value + "}", "{" + item.Value + "}", this.RunContextCommand, true));
            ContextMenuItems.Add(itemFields);
        }
    }
}
