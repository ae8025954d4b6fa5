/*
 * Backs the workflow designer screen. It wraps a Workflow settings profile, exposes its options as
 * change-notifying properties, offers the palette of activity shapes, and opens the settings
 * dialog for an activity node. The profile is the shared state: almost every property reads and
 * writes it through Workflow, and WorkflowGraphSource is rebuilt from it when a new profile is
 * assigned and refreshed after conversions or design-detail changes. Editing an activity runs from
 * EditActivity through GenerateProfileSelectViewModel, which picks the profile list and settings
 * view model for the activity type, into a modal dialog. Messages and errors raised through
 * MessageHandler drive a timed alert banner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AgentViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ElasticFeederViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.EmailNotificationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FileInsertSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.MipViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.PdfTaggingViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RedactionViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RoutingViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ScriptSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SeparationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SoevViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SortViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Data;
using ProfilesCollection = Brateria.Enterprise.Core.Settings.ProfilesCollection;
using ZoneRemovalViewModel = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneRemovalViewModel.ZoneRemovalViewModel;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    /// <summary>
    /// View model for one workflow profile. It builds on SettingsProfileViewModel, which supplies
    /// SelectedProfile, Parent and Children, and it also serves as an IWorkflowViewModel, whose
    /// Children member is mapped explicitly at the end of the class.
    /// </summary>
    public class WorkflowViewModel : SettingsProfileViewModel, IWorkflowViewModel
    {
        #region private Fields

        /// <summary>
        /// Hides the informational alert eight seconds after HandleMessage starts it. It is created
        /// and wired in the constructor, and each alert handler stops it before changing the
        /// banner.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimerAlert;

        /// <summary>
        /// Palette groups, null until GalleryItems first builds them; after that the same
        /// collection instance is returned on every read.
        /// </summary>
        private ObservableCollection<WorkflowGallery> _galleryItems;
        /// <summary>
        /// Backing value for IsFlowHorizontal; it lives only in this view model and is not written
        /// to the workflow profile.
        /// </summary>
        private bool _isFlowHorizontal;
        /// <summary>
        /// Cache for MailFoldersList, filled on the first read and not rebuilt afterwards, even if
        /// the account or the completion activities change later.
        /// </summary>
        private List<string> _mailFoldersList;
        /// <summary>
        /// Lazily created command instances; each command getter builds its command once and
        /// returns the same instance afterwards.
        /// </summary>
        private DelegateCommand _convertWorkflowDtCommand;
        private DelegateCommand _convertWorkflowDmCommand;
        private DelegateCommand _refreshWorkflowCommand;

        /// <summary>
        /// Text shown in the alert banner, shared by the informational variant and the error
        /// variant.
        /// </summary>
        private string _alertText;

        /// <summary>
        /// Every value of the WorkflowType enum, in declaration order, so a selector can offer them
        /// for the WorkflowType property.
        /// </summary>
        public IReadOnlyList<WorkflowType> WorkflowTypes { get; } = System.Enum.GetValues<WorkflowType>();

        /// <summary>
        /// Both banners start hidden. HandleMessage and HandleError each make one visible and
        /// collapse the other, so at most one is visible at a time.
        /// </summary>
        private System.Windows.Visibility _alertMessageVisibility = System.Windows.Visibility.Collapsed;
        private System.Windows.Visibility _alertErrorVisibility = System.Windows.Visibility.Collapsed;
        #endregion
        #region Constructor

        /// <summary>
        /// Builds the graph from SelectedProfile once the base constructor has run, hooks the
        /// process-flow message and error events, and prepares the alert timer. ApiImportFieldsVm
        /// receives the workflow cast with as, so it gets null when the profile is not a Workflow.
        /// </summary>
        public WorkflowViewModel(SettingsProfile workflow, TreeViewItemViewModel parent) : base(workflow, parent)
        {
            GraphSource = new WorkflowGraphSource(SelectedProfile as Brateria.Enterprise.Core.Settings.Workflow);
            // The handlers are lambdas on MessageHandler events and pass the string on unfiltered,
            // so this instance reacts to every process-flow message and error raised there.
            MessageHandler.SendProcessFlowMessage += (msg) => HandleMessage(msg);
            MessageHandler.SendProcessFlowError += (msg) => HandleError(msg);

            // The timer is only configured here; HandleMessage is what starts it.
            _dispatcherTimerAlert = new DispatcherTimer();
            _dispatcherTimerAlert.Tick += DispatcherTimerAlert_Tick;
            // TimeSpan(0, 0, 8) is eight seconds: how long an informational alert stays visible
            // after the latest message.
            _dispatcherTimerAlert.Interval = new TimeSpan(0, 0, 8);

            ApiImportFieldsVm = new ApiImportFieldsViewModel(workflow as Brateria.Enterprise.Core.Settings.Workflow, this);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Typed access to the selected profile. The getter uses an explicit cast, so it throws
        /// InvalidCastException if SelectedProfile holds another profile type; the setter uses as,
        /// so assigning a non-Workflow stores null and skips the graph rebuild and notices.
        /// </summary>
        public IWorkflow IWorkflow
        {
            get => (Brateria.Enterprise.Core.Settings.Workflow)SelectedProfile;
            set
            {
                SelectedProfile = value as Brateria.Enterprise.Core.Settings.Workflow;
                if (SelectedProfile != null)
                {
                    // A new profile needs a new graph source, and the type-dependent properties
                    // are re-announced because their values now come from the new profile.
                    GraphSource = new WorkflowGraphSource(SelectedProfile as Brateria.Enterprise.Core.Settings.Workflow);
                    OnPropertyChanged(nameof(WorkflowType));
                    OnPropertyChanged(nameof(IgnoreErrorDocuments));
                    OnPropertyChanged(nameof(IgnoreErrorDocumentsVisibility));
                }
            }
        }

        /// <summary>
        /// Concrete workflow read by nearly every property below. Those properties dereference it
        /// without checks, so they need a Workflow profile to be selected.
        /// </summary>
        public Brateria.Enterprise.Core.Settings.Workflow Workflow => IWorkflow as Brateria.Enterprise.Core.Settings.Workflow;
        public ApiImportFieldsViewModel ApiImportFieldsVm { get; set; }
        /// <summary>
        /// Graph model built from the workflow; replaced when IWorkflow is set and refreshed in
        /// place by the RefreshWorkflow calls elsewhere in this class.
        /// </summary>
        public WorkflowGraphSource GraphSource { get; private set; }
        /// <summary>
        /// Shape palette, built on first read. Each group holds GalleryItems pairing an activity
        /// type with an icon path and a geometry; every item uses the rounded rectangle except the
        /// two completion items, which use an ellipse. Changes made by callers to the returned
        /// collection persist, because later reads return the same instance.
        /// </summary>
        public ObservableCollection<WorkflowGallery> GalleryItems
        {
            get
            {
                // The null check limits the build to a single run per view model instance.
                if (_galleryItems == null)
                {
                    _galleryItems = new ObservableCollection<WorkflowGallery>();

                    // Each WorkflowGallery carries a header, a description and hex colour strings
                    // for its group; every group uses the same foreground colour string.
                    var contentGallery = new WorkflowGallery
                    {
                        Header = "Content",
                        Description = "Modify content of documents",
                        BackgroundColor = "#FFEED9",
                        ForegroundColor = "#475F7B"
                    };
                    // Items appear in the order they are added to the group. Each ActivityType
                    // placed in the palette also has a case in GenerateProfileSelectViewModel, so
                    // EditActivity can build a profile selector for any shape taken from it.
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Agent, Content = @"/Brateria.Enterprise.Designer;component/Images/a.agent.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.AnnotationBarcode, Content = @"/Brateria.Enterprise.Designer;component/Images/a.annotationbarcode.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.AnnotationText, Content = @"/Brateria.Enterprise.Designer;component/Images/a.annotation.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Classification, Content = @"/Brateria.Enterprise.Designer;component/Images/a.classification.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Extraction, Content = @"/Brateria.Enterprise.Designer;component/Images/a.extraction.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.MipHandler, Content = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ZoneRemoval, Content = @"/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    contentGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Redaction, Content = @"/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    
                    var structureGallery = new WorkflowGallery
                    {
                        Header = "Structure",
                        Description = "Change structure of batch",
                        BackgroundColor = "#FDAC41",
                        ForegroundColor = "#475F7B"
                    };
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Conversion, Content = @"/Brateria.Enterprise.Designer;component/Images/a.convert.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.PdfTagging, Content = @"/Brateria.Enterprise.Designer;component/Images/a.pdftagging.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.FileInsertion, Content = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.StufExporter, Content = @"/Brateria.Enterprise.Designer;component/Images/a.stufexport.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Merging, Content = @"/Brateria.Enterprise.Designer;component/Images/a.merge.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.MetadataCleaning, Content = @"/Brateria.Enterprise.Designer;component/Images/a.metadatacleaning.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.MetadataInventory, Content = @"/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Inventory, Content = @"/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Packaging, Content = @"/Brateria.Enterprise.Designer;component/Images/a.package.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.DupRemoval, Content = @"/Brateria.Enterprise.Designer;component/Images/a.duplicateremoval.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Recognition, Content = @"/Brateria.Enterprise.Designer;component/Images/a.recognition.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Removal, Content = @"/Brateria.Enterprise.Designer;component/Images/a.removal.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Separation, Content = @"/Brateria.Enterprise.Designer;component/Images/a.separate.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    structureGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Sorting, Content = @"/Brateria.Enterprise.Designer;component/Images/a.sort.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });

                    var exportGallery = new WorkflowGallery
                    {
                        Header = "Export",
                        Description = "Export information",
                        BackgroundColor = "#B3C0CE",
                        ForegroundColor = "#475F7B"
                    };
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Archiving, Content = @"/Brateria.Enterprise.Designer;component/Images/a.archive.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ExportGeneral, Content = @"/Brateria.Enterprise.Designer;component/Images/a.export.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ExportKofaxCapture, Content = @"/Brateria.Enterprise.Designer;component/Images/a.exportkofax.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ExportExtInfo, Content = @"/Brateria.Enterprise.Designer;component/Images/a.exportxls.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ExportDossierManager, Content = @"/Brateria.Enterprise.Designer;component/Images/a.dossiermanager.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ElasticFeeder, Content = @"/Brateria.Enterprise.Designer;component/Images/a.elastic.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.SoevCollectionFeeder, Content = @"/Brateria.Enterprise.Designer;component/Images/a.elastic.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsImpFw, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationfw.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsImpReply, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationReply.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    exportGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsImpOther, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationOther.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });

                    var otherGallery = new WorkflowGallery
                    {
                        Header = "Other",
                        Description = "Other activities",
                        BackgroundColor = "#4DB3C0CE",
                        ForegroundColor = "#475F7B"
                    };
                    otherGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Routing, Content = @"/Brateria.Enterprise.Designer;component/Images/a.routing.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    otherGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Scripting, Content = @"/Brateria.Enterprise.Designer;component/Images/a.script.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    otherGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Condition, Content = @"/Brateria.Enterprise.Designer;component/Images/a.condition.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });

        
                    var verifyGallery = new WorkflowGallery
                    {
                        Header = "Validate",
                        Description = "Validate documents and content",
                        BackgroundColor = "#E2ECFF",
                        ForegroundColor = "#475F7B"
                    };
                    verifyGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ZoneSelection, Content = @"/Brateria.Enterprise.Designer;component/Images/a.zoneselection.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    verifyGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.Validation, Content = @"/Brateria.Enterprise.Designer;component/Images/a.validation.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    verifyGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.DocReview, Content = @"/Brateria.Enterprise.Designer;component/Images/a.documentreview.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });

                    var errorGallery = new WorkflowGallery
                    {
                        Header = "Error",
                        Description = "Error handling",
                        BackgroundColor = "#FFDEDE",
                        ForegroundColor = "#475F7B"
                    };
                    // The error items map in GenerateProfileSelectViewModel to the same editing
                    // view models as their normal counterparts, but to the separate error profile
                    // lists.
                    errorGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ScriptingError, Content = @"/Brateria.Enterprise.Designer;component/Images/a.script.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    errorGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.ArchivingError, Content = @"/Brateria.Enterprise.Designer;component/Images/a.archiveerror.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    errorGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsErrOther, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationothererror.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    errorGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsErrFw, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationfwerror.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });
                    errorGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.NotificationsErrReply, Content = @"/Brateria.Enterprise.Designer;component/Images/a.notificationreplyerror.png", Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.RoundedRectangleShape) });

                    var endGallery = new WorkflowGallery
                    {
                        Header = "Complete",
                        Description = "Completing batches",
                        BackgroundColor = "#D2FFE8",
                        ForegroundColor = "#475F7B"
                    };
                    // Completion items are the only ones drawn as ellipses; they set Geometry
                    // before Content, which does not matter because an object initializer assigns
                    // independent properties.
                    endGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.CompletionError, Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.EllipseShape), Content = @"/Brateria.Enterprise.Designer;component/Images/a.completionmailerror.png" });
                    endGallery.Shapes.Add(new GalleryItem { ActivityType = ActivityTypes.CompletionProcessed, Geometry = ShapeFactory.GetShapeGeometry(CommonShapeType.EllipseShape), Content = @"/Brateria.Enterprise.Designer;component/Images/a.completionmail.png" });

                    // The collection order is set here, not by the order in which the groups were
                    // built: Other and Error were built before Validate and Complete but are added
                    // last, giving Content, Structure, Export, Validate, Complete, Other, Error.
                    _galleryItems.Add(contentGallery);
                    _galleryItems.Add(structureGallery);
                    _galleryItems.Add(exportGallery);
                    _galleryItems.Add(verifyGallery);
                    _galleryItems.Add(endGallery);

                    _galleryItems.Add(otherGallery);
                    _galleryItems.Add(errorGallery);
                }
                return _galleryItems;
            }
        }

        /// <summary>
        /// Layout flag kept only in this view model; it raises its own change notice and touches
        /// neither the profile nor the graph.
        /// </summary>
        public bool IsFlowHorizontal
        {
            get => _isFlowHorizontal;
            set
            {
                _isFlowHorizontal = value;
                OnPropertyChanged("IsFlowHorizontal");
            }
        }

        /// <summary>
        /// Read straight from the profile. StoreBatchStates can clear this value directly on the
        /// profile, bypassing this setter.
        /// </summary>
        public bool OptimizeWorkingFolder
        {
            get => Workflow.OptimizeWorkingFolder;
            set
            {
                Workflow.OptimizeWorkingFolder = value;
                OnPropertyChanged("OptimizeWorkingFolder");
            }
        }

        /// <summary>
        /// Turning batch-state storage on also switches OptimizeWorkingFolder off on the profile;
        /// turning it off does not restore it. The two visibility notices let the view swap which
        /// dependent option it shows: with states stored the optimize option is collapsed and the
        /// ignore-on-error option visible, otherwise the reverse.
        /// </summary>
        public bool StoreBatchStates
        {
            get => Workflow.StoreBatchStates;
            set
            {
                Workflow.StoreBatchStates = value;
                if (value)
                {
                    // Only the profile value changes here, while OptimizeWorkingFolderVisibility
                    // collapses the matching option for as long as states are stored.
                    Workflow.OptimizeWorkingFolder = false;
                }
                OnPropertyChanged("OptimizeWorkingFolderVisibility");
                OnPropertyChanged("IgnoreRuleBatchStateOnErrorVisibility");
                OnPropertyChanged("StoreBatchStates");
            }
        }

        /// <summary>
        /// Offered only while StoreBatchStates is on, per IgnoreRuleBatchStateOnErrorVisibility;
        /// the value is stored on the profile regardless.
        /// </summary>
        public bool IgnoreRuleBatchStateOnError
        {
            get => Workflow.IgnoreRuleBatchStateOnError;
            set
            {
                Workflow.IgnoreRuleBatchStateOnError = value;
                OnPropertyChanged("IgnoreRuleBatchStateOnError");
            }
        }

        public bool StoreExtInfo
        {
            get => Workflow.StoreExtInfo;
            set
            {
                Workflow.StoreExtInfo = value;
                OnPropertyChanged("StoreExtInfo");
            }
        }

        /// <summary>
        /// Changing the type also re-announces IgnoreErrorDocuments and its visibility, because
        /// that visibility is derived from the type.
        /// </summary>
        public WorkflowType WorkflowType
        {
            get => Workflow.WorkflowType;
            set
            {
                Workflow.WorkflowType = value;
                OnPropertyChanged("WorkflowType");
                OnPropertyChanged("IgnoreErrorDocuments");
                OnPropertyChanged("IgnoreErrorDocumentsVisibility");
            }
        }

        /// <summary>
        /// Collapsed only for DossierManager workflows; every other WorkflowType shows the option.
        /// </summary>
        public System.Windows.Visibility IgnoreErrorDocumentsVisibility
        {
            get => WorkflowType == WorkflowType.DossierManager ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        public bool IgnoreErrorDocuments
        {
            get => Workflow.IgnoreErrorDocuments;
            set
            {
                Workflow.IgnoreErrorDocuments = value;
                OnPropertyChanged("IgnoreErrorDocuments");
            }
        }

        /// <summary>
        /// Pass-through: this and the string properties after it write straight into the profile
        /// and raise a notice under their own name, with no validation.
        /// </summary>
        public string ProcessResultPath
        {
            get => Workflow.ProcessResultPath;
            set { Workflow.ProcessResultPath = value; OnPropertyChanged("ProcessResultPath"); }
        }

        public string ProcessTag1
        {
            get => Workflow.ProcessTag1;
            set { Workflow.ProcessTag1 = value; OnPropertyChanged("ProcessTag1"); }
        }

        public string ProcessTag2
        {
            get => Workflow.ProcessTag2;
            set { Workflow.ProcessTag2 = value; OnPropertyChanged("ProcessTag2"); }
        }

        public string ProcessTag3
        {
            get => Workflow.ProcessTag3;
            set { Workflow.ProcessTag3 = value; OnPropertyChanged("ProcessTag3"); }
        }

        public string ProcessTag4
        {
            get => Workflow.ProcessTag4;
            set { Workflow.ProcessTag4 = value; OnPropertyChanged("ProcessTag4"); }
        }

        public string ProcessTag5
        {
            get => Workflow.ProcessTag5;
            set { Workflow.ProcessTag5 = value; OnPropertyChanged("ProcessTag5"); }
        }

        public string ProcessTagDescription
        {
            get => Workflow.ProcessTagDescription;
            set { Workflow.ProcessTagDescription = value; OnPropertyChanged("ProcessTagDescription"); }
        }

        /// <summary>
        /// Flags stored on the profile, following the same write-and-notify pattern as the tag
        /// properties above.
        /// </summary>
        public bool IsApiVisible
        {
            get => Workflow.IsApiVisible;
            set { Workflow.IsApiVisible = value; OnPropertyChanged("IsApiVisible"); }
        }

        public bool IsOverrideValidationChecks
        {
            get => Workflow.IsOverrideValidationChecks;
            set { Workflow.IsOverrideValidationChecks = value; OnPropertyChanged("IsOverrideValidationChecks"); }
        }

        /// <summary>
        /// Visible only while WorkflowHelper.IsConvertibleToDt accepts the current workflow;
        /// ConvertWorkflowDt re-announces it after converting so the view re-evaluates it.
        /// </summary>
        public System.Windows.Visibility ConvertWorkflowDtVisibility
        {
            get => WorkflowHelper.IsConvertibleToDt(Workflow) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// This and IgnoreRuleBatchStateOnErrorVisibility are opposites: with StoreBatchStates true
        /// this one is Collapsed and the other Visible, and with it false the reverse.
        /// </summary>
        public System.Windows.Visibility OptimizeWorkingFolderVisibility
        {
            get => Workflow.StoreBatchStates ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        public System.Windows.Visibility IgnoreRuleBatchStateOnErrorVisibility
        {
            get => Workflow.StoreBatchStates ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Maps CriticalActivityId to a one-based position in IndependantActivities, where 0 means
        /// none. Example: if the critical activity is the third entry (index 2), FindIndex returns
        /// 2 and the getter gives 3; an id not found gives -1 + 1 = 0, which reads the same as
        /// none.
        /// </summary>
        public int CriticalActivityIndex
        {
            get
            {
                // Guid.Empty marks no critical activity and maps to 0 before any lookup.
                if (Workflow.CriticalActivityId.Equals(Guid.Empty))
                    return 0;

                return Workflow.IndependantActivities.FindIndex(p => p.Id.Equals(Workflow.CriticalActivityId)) + 1;
            }
            // Inverse of the getter: 0 or any negative value clears the id, and a positive value
            // picks the entry at value - 1, so 3 stores the id of the third entry. The caller must
            // keep value within the number of entries.
            set
            {
                if (value <= 0)
                {
                    Workflow.CriticalActivityId = Guid.Empty;
                }
                else
                {
                    Workflow.CriticalActivityId = Workflow.IndependantActivities[value - 1].Id;
                }
            }
        }

        /// <summary>
        /// Design detail level shared by all activity containers. The getter reads it from the
        /// first activity only, so it needs at least one activity and a first one that is an
        /// ActivityContainerBase; the setter writes the same value to every container.
        /// </summary>
        public ActivityContainerBase.DesignDetails SelectedDesignDetail
        {
            get => (Workflow.Activities.First() as ActivityContainerBase).DesignDetail;
            set
            {
                foreach (var container in Workflow.Activities)
                {
                    // Hard cast: an activity that is not an ActivityContainerBase throws
                    // InvalidCastException here.
                    var node = (ActivityContainerBase)container;
                    node.DesignDetail = value;
                }
                // The graph is refreshed once after all containers are updated, not once per
                // container.
                GraphSource.RefreshWorkflow();
            }
        }

        /// <summary>
        /// Pairs of enum value and description for every DesignDetails member, built by EnumHelper,
        /// for choosing SelectedDesignDetail.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> DesignDetailList => EnumHelper.GetAllValuesAndDescriptions<ActivityContainerBase.DesignDetails>();

        /// <summary>
        /// Returns the MailFoldersList entry that equals the stored path ignoring case, so the
        /// value matches a list entry exactly; a stored path with no match yields null. Example:
        /// stored "inbox/processing" with list entry "Inbox/Processing" returns "Inbox/Processing".
        /// The setter stores whatever it receives, unchanged.
        /// </summary>
        public string MailFolderProcessingPath
        {
            get
            {
                return MailFoldersList.Any(p => p.Equals(Workflow.MailFolderProcessingPath, StringComparison.OrdinalIgnoreCase)) ?
                    MailFoldersList.First(p => p.Equals(Workflow.MailFolderProcessingPath, StringComparison.OrdinalIgnoreCase)) : null;
            }
            set
            {
                Workflow.MailFolderProcessingPath = value;
                OnPropertyChanged("MailFolderProcessingPath");
            }
        }
        /// <summary>
        /// Mail folders offered for selection, built once and cached. It walks up the Parent chain
        /// to the nearest AccountPropertiesViewModel or the root, so Parent must be set. With an
        /// account its own and stored folders are merged; without one, folders come from the
        /// workflow itself. The default folder is then put first if still absent.
        /// </summary>
        public List<string> MailFoldersList
        {
            get
            {
                if (_mailFoldersList == null)
                {
                    _mailFoldersList = new List<string>();

                    //Search for the highest parent account
                    var parentVm = Parent;
                    // Stops at the first AccountPropertiesViewModel found, or at the topmost node,
                    // whose Parent is null.
                    while (parentVm.Parent != null && !(parentVm is AccountPropertiesViewModel))
                        parentVm = parentVm.Parent;

                    BaseAccountSettings account = null;

                    // Only an account view model can supply mail folders; the FileSystem and -1
                    // checks run before its account is read.
                    if (parentVm is AccountPropertiesViewModel)
                    {
                        // The int cast compares the raw account type value with -1. Either case
                        // returns the still-empty list, without the default folder, and that empty
                        // list stays cached for later reads.
                        if ((parentVm as AccountPropertiesViewModel).AccountType == AccountTypes.FileSystem ||
                            (int)(parentVm as AccountPropertiesViewModel).AccountType == -1)
                        {
                            return _mailFoldersList;
                        }

                        account = (parentVm as AccountPropertiesViewModel).AccountTypeVm.Account;
                    }

                    // account stays null when no AccountPropertiesViewModel was found or when its
                    // AccountTypeVm.Account is null; both cases go to the workflow-based branch
                    // below.
                    if (account != null)
                    {
                        // All folders of the account come first, in the account's own order, with
                        // no duplicate check among them.
                        foreach (var folder in account.AllMailFolders)
                        {
                            _mailFoldersList.Add(folder);
                        }
                        // GetStoredMailFolders receives the account itself and true; the keys of
                        // what it returns are used as folder paths.
                        var storedFolders = account.GetStoredMailFolders(account, true);
                        foreach (var mailFolder in storedFolders)
                        {
                            // A stored key is added only if no entry already matches it ignoring
                            // case, so "Archive" and "ARCHIVE" yield one entry, in the spelling
                            // met first.
                            if (!_mailFoldersList.Any(p => p.Equals(mailFolder.Key, StringComparison.OrdinalIgnoreCase)))
                            {
                                _mailFoldersList.Add(mailFolder.Key);
                            }
                        }
                    }
                    else
                    {
                        // Without an account, folders come from the workflow: each completion
                        // activity contributes its target path, then the processing path is added.
                        // These checks use List.Contains, which compares exactly, so two paths
                        // differing only in case both appear.
                        foreach (var csActivity in Workflow.Activities.Where(p => p.ActivitySettings is CompletionSettings))
                        {
                            var csActivitySettings = csActivity.ActivitySettings as CompletionSettings;
                            // Only completions whose mail finalize logic is MoveToMailFolder
                            // count; other completion settings add nothing.
                            if (csActivitySettings.FinalizeLogicMail == FinalizeLogic.MoveToMailFolder && !_mailFoldersList.Contains(csActivitySettings.MailFolderTargetPath))
                                _mailFoldersList.Add(csActivitySettings.MailFolderTargetPath);

                        }

                        // Adding the current processing path lets MailFolderProcessingPath find a
                        // match for it in this list.
                        if (!_mailFoldersList.Contains(Workflow.MailFolderProcessingPath))
                            _mailFoldersList.Add(Workflow.MailFolderProcessingPath);
                    }
                    // Insert at index 0 puts the default folder at the head of the list. Both the
                    // account branch and the workflow branch reach this step; the early return for
                    // file-system accounts does not. Contains is exact here, so a differently
                    // cased entry does not prevent the insert.
                    if (!_mailFoldersList.Contains(MailFolder.DefaultFolder))
                    {
                        _mailFoldersList.Insert(0, MailFolder.DefaultFolder);
                    }
                }
                return _mailFoldersList;
            }
        }

        /// <summary>
        /// Runs ConvertWorkflowDt. Its can-execute always returns true, so the command is always
        /// enabled; the only gate in this class is ConvertWorkflowDtVisibility.
        /// </summary>
        public DelegateCommand ConvertWorkflowDtCommand
        {
            get
            {
                if (_convertWorkflowDtCommand == null)
                {
                    _convertWorkflowDtCommand = new DelegateCommand(p =>
                    {
                        ConvertWorkflowDt();
                    }, p => true);
                }

                return _convertWorkflowDtCommand;
            }
        }

        /// <summary>
        /// Always-enabled command for ConvertWorkflowDm, created on first read.
        /// </summary>
        public DelegateCommand ConvertWorkflowDmCommand
        {
            get
            {
                if (_convertWorkflowDmCommand == null)
                {
                    _convertWorkflowDmCommand = new DelegateCommand(p =>
                    {
                        ConvertWorkflowDm();
                    }, p => true);
                }

                return _convertWorkflowDmCommand;
            }
        }

        /// <summary>
        /// Refreshes the diagram from the current profile on demand, with the same RefreshWorkflow
        /// call used after conversions and design-detail changes.
        /// </summary>
        public DelegateCommand RefreshWorkflowCommand
        {
            get
            {
                if (_refreshWorkflowCommand == null)
                {
                    _refreshWorkflowCommand = new DelegateCommand(p =>
                    {
                        GraphSource.RefreshWorkflow();
                    }, p => true);
                }

                return _refreshWorkflowCommand;
            }
        }

        /// <summary>
        /// Order matters: the helper changes the workflow first, then the visibility notice lets
        /// the view re-check IsConvertibleToDt against the converted flow, and the graph refresh
        /// redraws it.
        /// </summary>
        private void ConvertWorkflowDt()
        {
            WorkflowHelper.ConvertFlowToDt(Workflow);
            OnPropertyChanged("ConvertWorkflowDtVisibility");
            GraphSource.RefreshWorkflow();
        }

        /// <summary>
        /// After the conversion, each property listed here is re-announced by name so the view
        /// re-reads it from the changed profile, including IgnoreErrorDocumentsVisibility, which
        /// depends on WorkflowType. The graph is refreshed last, once the profile is in its new
        /// state.
        /// </summary>
        private void ConvertWorkflowDm()
        {
            WorkflowHelper.ConvertFlowToDossierManager(Workflow);
            OnPropertyChanged("WorkflowType");
            OnPropertyChanged("IgnoreErrorDocumentsVisibility");
            OnPropertyChanged("ProcessResultPath");
            OnPropertyChanged("StoreBatchStates");
            OnPropertyChanged("IgnoreErrorDocuments");
            GraphSource.RefreshWorkflow();
        }
        #endregion

        #region General Methods

        /// <summary>
        /// Opens the settings dialog for one activity. The profile selector and dialog view model
        /// are built first, because the dialog name used to detect an already open window comes
        /// from the dialog view model. If such a window is open, nothing more happens. Validation,
        /// extraction and OCR settings open maximized; every other type opens at a computed width,
        /// centred horizontally over the main window.
        /// </summary>
        public void EditActivity(ActivityContainer container, ActivityNode node)
        {
            var childVM = GenerateProfileSelectViewModel(container);

            var dialogVM = new ActivityContainerSettingsDialogViewModel(container, childVM, node);
            // The title match ignores case; a match means this dialog is already showing, and
            // returning avoids opening a second copy.
            var existingWindow = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.Title.Equals(dialogVM.DialogName, StringComparison.OrdinalIgnoreCase));

            if (existingWindow != null)
            {
                return;
            }

            var windowView = new ActivityContainerSettingsDialog();
            // The owner is the first window whose DataContext is a MainViewModel; the manual
            // placement below reads its position and size, so such a window must exist.
            var mainWindow = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.DataContext is MainViewModel);

            // Setting Owner is what lets CenterOwner, used in the maximized branch, position the
            // dialog relative to the main window.
            windowView.Owner = mainWindow;
            windowView.DataContext = dialogVM;

            // These three settings types get a maximized dialog centred on the owner and return
            // before the sizing code below runs.
            if (container.ActivitySettings is ValidationSettings || container.ActivitySettings is ExtractionSettings || container.ActivitySettings is OcrSettings)
            {
                windowView.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                windowView.WindowState = WindowState.Maximized;
                windowView.ShowDialog();
                return;
            }

            // Manual startup location is what makes the Left and Top computed below take effect.
            windowView.WindowStartupLocation = WindowStartupLocation.Manual;
            // Width is 80% of the primary screen width, capped at 800: on a 1920-wide screen 1536
            // exceeds the cap so 800 is used, on a 900-wide screen 720 is used. Height is not set,
            // only limited to 80% of the screen height.
            windowView.Width = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
            windowView.MaxHeight = SystemParameters.PrimaryScreenHeight * 0.8;

            // PointToScreen(0, 0) gives the main window's top-left corner in screen coordinates.
            // Example: a main window at x = 100 and 1600 wide with an 800-wide dialog gives Left =
            // 100 + (1600 - 800) / 2 = 500.
            var screenPosition = mainWindow.PointToScreen(new Point(0, 0));
            windowView.Left = screenPosition.X +
                              (mainWindow.ActualWidth - windowView.Width) / 2;
            // Vertical centring uses the same formula with heights, and Math.Max keeps the top
            // edge at least 30 from the top of the screen.
            windowView.Top = Math.Max(
                30,
                screenPosition.Y +
                (mainWindow.ActualHeight - windowView.Height) / 2);

            if (windowView.Top < 30)
                windowView.Top = 30;


            // ShowDialog is modal, so EditActivity returns only after the dialog closes, in both
            // the maximized and the placed variant.
            windowView.ShowDialog();
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            var winDialog = sender as ActivityContainerSettingsDialog;
            winDialog.PreviewClosed -= Dialog_PreviewClosed;

            var vm = (winDialog.DataContext as ActivityContainerSettingsDialogViewModel);
            var workflowNode = vm?.Node as ActivityNode;
            workflowNode?.RefreshView();
            Application.Current.Windows[0].Activate();
        }

        /// <summary>
        /// Maps an activity type to a BaseProfileSelectViewModel built from a title, the
        /// ProfilesCollection list of selectable profiles, the settings view model type, the
        /// workflow, this view model and an icon path. Error and imported variants of one activity
        /// share a settings view model but draw from separate profile lists. Every palette type has
        /// a case, plus Import and StufImporter; any other type leaves childVM null, and that null
        /// is what EditActivity passes on to the dialog view model.
        /// </summary>
        private BaseProfileSelectViewModel GenerateProfileSelectViewModel(ActivityContainer container)
        {
            BaseProfileSelectViewModel childVM = null;
            switch (container.ActivityType)
            {
                case ActivityTypes.Import:
                    // Each case has the same shape, and only the title, profile list, view model
                    // type and icon differ. A new activity type needs a case here as well as a
                    // palette entry in GalleryItems, or editing it passes a null selector.
                    childVM = new BaseProfileSelectViewModel("Import", container, ProfilesCollection.ContentSettingsProfiles, typeof(BaseImportSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.import.png" };
                    break;
                case ActivityTypes.Archiving:
                    childVM = new BaseProfileSelectViewModel("Archiving", container, ProfilesCollection.ArchiveSettingsImportedProfiles, typeof(ArchivingViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.archive.png" };
                    break;
                case ActivityTypes.ArchivingError:
                    // ArchivingError reuses ArchivingViewModel but lists
                    // ArchiveSettingsErrorProfiles instead of the imported archive profiles.
                    childVM = new BaseProfileSelectViewModel("Archiving Error", container, ProfilesCollection.ArchiveSettingsErrorProfiles, typeof(ArchivingViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.archiveerror.png" };
                    break;
                case ActivityTypes.NotificationsImpFw:
                    // The six notification cases share EmailNotificationViewModel; each selects
                    // its own profile list, split into forward, reply and other, and into imported
                    // and error flows.
                    childVM = new BaseProfileSelectViewModel("Notifications Forward", container, ProfilesCollection.EmailNotificationSettingsImportedForwardProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationfw.png" };
                    break;
                case ActivityTypes.NotificationsImpReply:
                    childVM = new BaseProfileSelectViewModel("Notifications Reply", container, ProfilesCollection.EmailNotificationSettingsImportedOriginatorProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationreply.png" };
                    break;
                case ActivityTypes.NotificationsImpOther:
                    childVM = new BaseProfileSelectViewModel("Notifications Other", container, ProfilesCollection.EmailNotificationSettingsImportedOtherProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationother.png" };
                    break;
                case ActivityTypes.NotificationsErrFw:
                    childVM = new BaseProfileSelectViewModel("Error Notifications Forward", container, ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationfwerror.png" };
                    break;
                case ActivityTypes.NotificationsErrReply:
                    childVM = new BaseProfileSelectViewModel("Error Notifications Reply", container, ProfilesCollection.EmailNotificationSettingsErrorOriginatorProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationreplyerror.png" };
                    break;
                case ActivityTypes.NotificationsErrOther:
                    childVM = new BaseProfileSelectViewModel("Error Notifications Other", container, ProfilesCollection.EmailNotificationSettingsErrorOtherProfiles, typeof(EmailNotificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.notificationothererror.png" };
                    break;
                case ActivityTypes.AnnotationBarcode:
                    childVM = new BaseProfileSelectViewModel("Barcode Annotation", container, ProfilesCollection.BarcodeAnnotationSettingsProfiles, typeof(BarcodeAnnotationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.annotationbarcode.png" };
                    break;
                case ActivityTypes.AnnotationText:
                    childVM = new BaseProfileSelectViewModel("Text Annotation", container, ProfilesCollection.TextAnnotationSettingsProfiles, typeof(TextAnnotationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.annotation.png" };
                    break;
                case ActivityTypes.Extraction:
                    childVM = new BaseProfileSelectViewModel("Extraction", container, ProfilesCollection.ExtractionSettingsProfiles, typeof(ExtractionSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.extraction.png" };
                    break;
                case ActivityTypes.Validation:
                    childVM = new BaseProfileSelectViewModel("Validation", container, ProfilesCollection.ValidationSettingsProfiles, typeof(ValidationSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.validation.png" };
                    break;
                case ActivityTypes.ZoneSelection:
                    childVM = new BaseProfileSelectViewModel("ZoneSelection", container, ProfilesCollection.ZoneSelectionSettingsProfiles, typeof(ZoneSelectionSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.zoneselection.png" };
                    break;
                case ActivityTypes.DocReview:
                    childVM = new BaseProfileSelectViewModel("Document Review", container, ProfilesCollection.DocReviewSettingsProfiles, typeof(DocReviewSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.documentreview.png" };
                    break;
                case ActivityTypes.FileInsertion:
                    childVM = new BaseProfileSelectViewModel("FileInsertion", container, ProfilesCollection.FileInsertionSettingsProfiles, typeof(FileInsertionViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png" };
                    break;
                case ActivityTypes.StufImporter:
                    childVM = new BaseProfileSelectViewModel("StUFImporter", container, ProfilesCollection.StufImportSettingsProfiles, typeof(StufImportViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png" };
                    break;
                case ActivityTypes.StufExporter:
                    childVM = new BaseProfileSelectViewModel("StUFExporter", container, ProfilesCollection.StufExportSettingsProfiles, typeof(StufExportViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png" };
                    break;
                case ActivityTypes.ExportDossierManager:
                    childVM = new BaseProfileSelectViewModel("DossierManagerExporter", container, ProfilesCollection.ExportDossierManagerSettingsProfiles, typeof(DossierManagerViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.stufexport.png" };
                    break;
                case ActivityTypes.Agent:
                    childVM = new BaseProfileSelectViewModel("Agent", container, ProfilesCollection.AgentSettingsProfiles, typeof(AgentViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.agent.png" };
                    break;
                case ActivityTypes.ElasticFeeder:
                    childVM = new BaseProfileSelectViewModel("ElasticFeeder", container, ProfilesCollection.ElasticFeederSettingsProfiles, typeof(ElasticFeederViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.stufexport.png" };
                    break;
                case ActivityTypes.SoevCollectionFeeder:
                    childVM = new BaseProfileSelectViewModel("SoevCollectionFeeder", container, ProfilesCollection.SoevSettingsProfiles, typeof(SoevViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.stufexport.png" };
                    break;
                case ActivityTypes.MipHandler:
                    childVM = new BaseProfileSelectViewModel("MIPHandler", container, ProfilesCollection.MipSettingsProfiles, typeof(MipViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png" };
                    break;
                case ActivityTypes.Packaging:
                    childVM = new BaseProfileSelectViewModel("Packaging", container, ProfilesCollection.PackageSettingsProfiles, typeof(PackageViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.package.png" };
                    break;
                case ActivityTypes.Sorting:
                    childVM = new BaseProfileSelectViewModel("Sorting", container, ProfilesCollection.SortSettingsProfiles, typeof(SortViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.sort.png" };
                    break;
                case ActivityTypes.Scripting:
                    childVM = new BaseProfileSelectViewModel("Scripting", container, ProfilesCollection.ScriptSettingsProfiles, typeof(ScriptActivityViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.script.png" };
                    break;
                // Scripting and ScriptingError both edit with ScriptActivityViewModel but read
                // ScriptSettingsProfiles and ScriptErrorSettingsProfiles respectively.
                case ActivityTypes.ScriptingError:
                    childVM = new BaseProfileSelectViewModel("Error Scripting", container, ProfilesCollection.ScriptErrorSettingsProfiles, typeof(ScriptActivityViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.script.png" };
                    break;
                case ActivityTypes.Separation:
                    childVM = new BaseProfileSelectViewModel("Separation", container, ProfilesCollection.SeparationSettingsProfiles, typeof(SeparationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.separate.png" };
                    break;
                case ActivityTypes.Merging:
                    childVM = new BaseProfileSelectViewModel("Merge", container, ProfilesCollection.MergeSettingsProfiles, typeof(MergeViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.merge.png" };
                    break;
                case ActivityTypes.MetadataCleaning:
                    childVM = new BaseProfileSelectViewModel("Metadata Cleaning", container, ProfilesCollection.MetadataCleaningProfiles, typeof(MetadataCleaningViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.metadatacleaning.png" };
                    break;
                case ActivityTypes.MetadataInventory:
                    childVM = new BaseProfileSelectViewModel("Metadata Inventory", container, ProfilesCollection.MetadataInventoryProfiles, typeof(MetadataInventoryViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png" };
                    break;
                case ActivityTypes.Inventory:
                    childVM = new BaseProfileSelectViewModel("Inventory", container, ProfilesCollection.InventoryProfiles, typeof(InventoryViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png" };
                    break;
                case ActivityTypes.DupRemoval:
                    childVM = new BaseProfileSelectViewModel("Duplicates removal", container, ProfilesCollection.DupRemovalSettingsProfiles, typeof(DupRemovalViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.merge.png" };
                    break;
                case ActivityTypes.PdfTagging:
                    childVM = new BaseProfileSelectViewModel("Pdf tagging", container, ProfilesCollection.PdfTaggingSettingsProfiles, typeof(PdfTaggingViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.pdftagging.png" };
                    break;
                case ActivityTypes.Removal:
                    childVM = new BaseProfileSelectViewModel("Removal", container, ProfilesCollection.RemovalSettingsProfiles, typeof(RemovalViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.removal.png" };
                    break;
                case ActivityTypes.ZoneRemoval:
                    childVM = new BaseProfileSelectViewModel("Zone Removal", container, ProfilesCollection.ZoneRemovalSettingsProfiles, typeof(ZoneRemovalViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png" };
                    break;
                case ActivityTypes.Redaction:
                    childVM = new BaseProfileSelectViewModel("Redaction", container, ProfilesCollection.RedactionSettingsProfiles, typeof(RedactionViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png" };
                    break;
                case ActivityTypes.Recognition:
                    childVM = new BaseProfileSelectViewModel("Recognition", container, ProfilesCollection.RecognitionSettingsProfiles, typeof(RecognitionViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.recognition.png" };
                    break;
                case ActivityTypes.Routing:
                    childVM = new BaseProfileSelectViewModel("Routing", container, ProfilesCollection.RoutingSettingsProfiles, typeof(RoutingViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.routing.png" };
                    break;
                case ActivityTypes.Classification:
                    childVM = new BaseProfileSelectViewModel("Classification", container, ProfilesCollection.ClassificationSettingsProfiles, typeof(ClassificationViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.classification.png" };
                    break;
                case ActivityTypes.Conversion:
                    childVM = new BaseProfileSelectViewModel("Conversion", container, ProfilesCollection.ConvertSettingsProfiles, typeof(ConvertSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.convert.png" };
                    break;
                case ActivityTypes.ExportExtInfo:
                    childVM = new BaseProfileSelectViewModel("ExtInfo Export", container, ProfilesCollection.ExportExtInfoProfiles, typeof(ExtInfoExportViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.export.png" };
                    break;
                case ActivityTypes.ExportGeneral:
                    childVM = new BaseProfileSelectViewModel("General Export", container, ProfilesCollection.ExportGeneralProfiles, typeof(GeneralSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.export.png" };
                    break;
                case ActivityTypes.ExportKofaxCapture:
                    childVM = new BaseProfileSelectViewModel("Kofax Capture Export", container, ProfilesCollection.ExportKcProfiles, typeof(KcSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.exportkofax.png" };
                    break;
                case ActivityTypes.Condition:
                    childVM = new BaseProfileSelectViewModel("Condition", container, ProfilesCollection.FlowConditionSettingsProfiles, typeof(FlowConditionSettingsViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.condition.png" };
                    break;
                // Both completion cases share CompletionViewModel; the processed and error
                // variants differ only in title, profile list and icon.
                case ActivityTypes.CompletionProcessed:
                    childVM = new BaseProfileSelectViewModel("Completion", container, ProfilesCollection.CompletionProcessedSettingsProfiles, typeof(CompletionViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.completionmail.png" };
                    break;
                case ActivityTypes.CompletionError:
                    childVM = new BaseProfileSelectViewModel("CompletionError", container, ProfilesCollection.CompletionErrorSettingsProfiles, typeof(CompletionViewModel), Workflow, this)
                    { Icon = @"/Brateria.Enterprise.Designer;component/Images/a.completionmailerror.png" };
                    break;
            }
            // Null when the type had no case above.
            return childVM;
        }
        #endregion

        #region Events
        /// <summary>
        /// Visibility of the informational banner; HandleMessage shows it, and the timer tick or
        /// HandleError hides it.
        /// </summary>
        public System.Windows.Visibility AlertMessageVisibility
        {
            get => _alertMessageVisibility;
            set
            {
                _alertMessageVisibility = value;
                OnPropertyChanged("AlertMessageVisibility");
            }
        }

        /// <summary>
        /// Visibility of the error banner; only HandleError shows it and only HandleMessage hides
        /// it again, since the timer tick never touches it.
        /// </summary>
        public System.Windows.Visibility AlertErrorVisibility
        {
            get => _alertErrorVisibility;
            set
            {
                _alertErrorVisibility = value;
                OnPropertyChanged("AlertErrorVisibility");
            }
        }

        /// <summary>
        /// Message shown in whichever banner is visible; each handler overwrites it.
        /// </summary>
        public string AlertText
        {
            get => _alertText;
            set
            {
                _alertText = value;
                OnPropertyChanged("AlertText");
            }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Shows an error that stays up: the text is replaced, the informational banner hidden and
        /// the timer stopped, so no earlier message countdown keeps running. The error remains
        /// until the next HandleMessage call.
        /// </summary>
        private void HandleError(string msg)
        {
            AlertText = msg;
            AlertErrorVisibility = System.Windows.Visibility.Visible;
            AlertMessageVisibility = System.Windows.Visibility.Collapsed;
            _dispatcherTimerAlert.Stop();
        }

        /// <summary>
        /// Shows an informational message for eight seconds and hides any error banner. Stopping
        /// before starting restarts the countdown, so each new message resets the timeout: a
        /// message at 0 s and another at 5 s keep the banner up until about 13 s.
        /// </summary>
        private void HandleMessage(string msg)
        {
            _dispatcherTimerAlert.Stop();
            AlertText = msg;
            AlertErrorVisibility = System.Windows.Visibility.Collapsed;
            AlertMessageVisibility = System.Windows.Visibility.Visible;
            _dispatcherTimerAlert.Start();
        }

        /// <summary>
        /// Runs once per message: the timer stops itself so it does not tick again every eight
        /// seconds, then hides only the informational banner.
        /// </summary>
        private void DispatcherTimerAlert_Tick(object sender, EventArgs e)
        {
            _dispatcherTimerAlert.Stop();
            AlertMessageVisibility = System.Windows.Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Delegates to the base ComposeContextMenuFields with the third flag true and the other
        /// three false.
        /// </summary>
        public void ComposeContextMenuTags()
        {
            ComposeContextMenuFields(false, false, true, false);
        }

        /// <summary>
        /// Explicit implementation that exposes the inherited Children collection through the
        /// IWorkflowViewModel interface.
        /// </summary>
        RadObservableCollection<TreeViewItemViewModel> IWorkflowViewModel.Children => Children;
    }
}
