/*
 * Wraps one ActivityContainer as a node view model for a Telerik diagram, exposing its id, name,
 * icon, colors, opacity and position for data binding. Nearly every property reads straight from
 * the wrapped Activity on each get, with nothing cached apart from the position field. Because of
 * that, values on screen change only when a PropertyChanged notification is raised for them.
 * Position is the only property that writes back: setting it stores the new coordinates in the
 * activity's design fields. RefreshView is the hook callers use to push name, settings-name and
 * opacity changes to the view after editing the activity.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;
using System;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;

/// <summary>
/// The class is concrete, and RefreshView is virtual so derived node types can add their own
/// notifications. All display values are derived from Activity.ActivityType or Activity's fields
/// rather than stored here.
/// </summary>
public class WorkflowNodeBase : NodeViewModelBase
{
    #region Private Properties

    /// <summary>
    /// Backing storage for Position. The getter overwrites it from Activity before returning, so
    /// the activity's DesignPositionX/Y stay the source of truth and this field never holds a stale
    /// value when read.
    /// </summary>
    private Point _position;

    #endregion

    #region Constructor

    /// <summary>
    /// Activity must not be null, since it is dereferenced here and on almost every property get.
    /// The workflow argument is stored without any check.
    /// </summary>
    public WorkflowNodeBase(ActivityContainer activity, Core.Settings.Workflow workflow)
    {
        Activity = activity;
        Workflow = workflow;
        // Seeds the cached point from the activity's stored design coordinates, so a node first
        // appears where the activity was last placed.
        _position = new Point(activity.DesignPositionX, activity.DesignPositionY);
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Replacing the activity raises no change notification, so bound views keep showing the
    /// previous activity's values until PropertyChanged is raised for each affected property.
    /// </summary>
    public ActivityContainer Activity { get; set; }

    /// <summary>
    /// Stored for callers. No member of this class reads it.
    /// </summary>
    public Core.Settings.Workflow Workflow { get; set; }

    /// <summary>
    /// Pass-through to the activity, so two nodes wrapping the same ActivityContainer report the
    /// same Id.
    /// </summary>
    public Guid Id { get { return Activity.Id; } }

    public string Name { get { return Activity.Name; } }

    public string SettingsName { get { return Activity.SettingsName; } }

    /// <summary>
    /// Condition has an arm in BackgroundColor but none here, so a Condition node shows
    /// a.settings.png on its tinted background. Shared images include MipHandler with
    /// FileInsertion, Inventory with MetadataInventory, SoevCollectionFeeder with ElasticFeeder,
    /// ScriptingError with Scripting, and Redaction with ZoneRemoval.
    /// </summary>
    public string Icon
    {
        get
        {
            // These are WPF pack paths in the "/Assembly;component/path" form, so each image must
            // be built as a resource in the Brateria.Enterprise.Designer assembly or the icon will
            // not load. Some types share one image, and any type not listed, such as Join or
            // Unknown, falls back to a.settings.png.
            return Activity.ActivityType switch
            {
                ActivityTypes.CompletionError =>        "/Brateria.Enterprise.Designer;component/Images/a.completionmailerror.png",     //-8,
                ActivityTypes.CompletionProcessed =>             "/Brateria.Enterprise.Designer;component/Images/a.completionmail.png",          //-9
                ActivityTypes.AnnotationBarcode =>          "/Brateria.Enterprise.Designer;component/Images/a.annotationbarcode.png",       //10,
                ActivityTypes.AnnotationText =>                 "/Brateria.Enterprise.Designer;component/Images/a.annotation.png",              //11,
                ActivityTypes.Agent =>                      "/Brateria.Enterprise.Designer;component/Images/a.agent.png",                   //51,
                ActivityTypes.Archiving =>                    "/Brateria.Enterprise.Designer;component/Images/a.archive.png",                 //8,
                ActivityTypes.ArchivingError =>               "/Brateria.Enterprise.Designer;component/Images/a.archiveerror.png",            //9,
                ActivityTypes.Classification =>             "/Brateria.Enterprise.Designer;component/Images/a.classification.png",          //17,
                ActivityTypes.Conversion =>                    "/Brateria.Enterprise.Designer;component/Images/a.convert.png",                 //16,
                ActivityTypes.DocReview =>             "/Brateria.Enterprise.Designer;component/Images/a.documentreview.png",          //37,
                ActivityTypes.ExportAlfresco =>             "/Brateria.Enterprise.Designer;component/Images/a.exportalfresco.png",          //27,
                ActivityTypes.ExportGeneral =>                     "/Brateria.Enterprise.Designer;component/Images/a.export.png",                  //1,
                ActivityTypes.ExportExtInfo =>                  "/Brateria.Enterprise.Designer;component/Images/a.exportxls.png",               //40,
                ActivityTypes.ExportKofaxCapture =>                "/Brateria.Enterprise.Designer;component/Images/a.exportkofax.png",             //19,
                ActivityTypes.Extraction =>                 "/Brateria.Enterprise.Designer;component/Images/a.extraction.png",              //13,
                ActivityTypes.FileInsertion =>              "/Brateria.Enterprise.Designer;component/Images/a.fileinsertion2.png",          //25,
                ActivityTypes.StufImporter =>                 "/Brateria.Enterprise.Designer;component/Images/a.stufimport.png",              //42,
                ActivityTypes.StufExporter =>                 "/Brateria.Enterprise.Designer;component/Images/a.stufexport.png",              //43,
                ActivityTypes.MipHandler =>         "/Brateria.Enterprise.Designer;component/Images/a.fileinsertion2.png",          //44
                ActivityTypes.Merging =>                      "/Brateria.Enterprise.Designer;component/Images/a.merge.png",                   //15,	
                ActivityTypes.MetadataCleaning =>           "/Brateria.Enterprise.Designer;component/Images/a.metadatacleaning.png",        //49,
                ActivityTypes.MetadataInventory =>          "/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png",       //48,
                ActivityTypes.Inventory =>  "/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png",       //50,
                ActivityTypes.DupRemoval =>           "/Brateria.Enterprise.Designer;component/Images/a.duplicateremoval.png",        //38,
                ActivityTypes.ElasticFeeder =>              "/Brateria.Enterprise.Designer;component/Images/a.elastic.png",                 //47,
                ActivityTypes.SoevCollectionFeeder =>              "/Brateria.Enterprise.Designer;component/Images/a.elastic.png",                 //52    
                ActivityTypes.ExportDossierManager =>             "/Brateria.Enterprise.Designer;component/Images/a.dossiermanager.png",          //45
                ActivityTypes.PdfTagging =>                 "/Brateria.Enterprise.Designer;component/Images/a.pdftagging.png",              //46
                ActivityTypes.NotificationsImpFw =>             "/Brateria.Enterprise.Designer;component/Images/a.notificationfw.png",          //2,
                ActivityTypes.NotificationsImpOther =>          "/Brateria.Enterprise.Designer;component/Images/a.notificationother.png",       //4,
                ActivityTypes.NotificationsImpReply =>          "/Brateria.Enterprise.Designer;component/Images/a.notificationreply.png",       //3,
                ActivityTypes.NotificationsErrFw =>        "/Brateria.Enterprise.Designer;component/Images/a.notificationfwerror.png",     //5,
                ActivityTypes.NotificationsErrOther =>     "/Brateria.Enterprise.Designer;component/Images/a.notificationothererror.png",  //7,7
                ActivityTypes.NotificationsErrReply =>     "/Brateria.Enterprise.Designer;component/Images/a.notificationreplyerror.png",  //6,
                ActivityTypes.Packaging =>                    "/Brateria.Enterprise.Designer;component/Images/a.package.png",                 //28,
                ActivityTypes.Recognition =>                "/Brateria.Enterprise.Designer;component/Images/a.recognition.png",             //31,
                ActivityTypes.ZoneRemoval =>                "/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png",             //53,
                ActivityTypes.Removal =>                    "/Brateria.Enterprise.Designer;component/Images/a.removal.png",                 //23,
                ActivityTypes.Routing =>                    "/Brateria.Enterprise.Designer;component/Images/a.routing.png",                 //32,
                ActivityTypes.Scripting =>                     "/Brateria.Enterprise.Designer;component/Images/a.script.png",                  //30,
                ActivityTypes.ScriptingError =>                "/Brateria.Enterprise.Designer;component/Images/a.script.png",                  //39,
                ActivityTypes.Separation =>                   "/Brateria.Enterprise.Designer;component/Images/a.separate.png",                //14,
                ActivityTypes.Sorting =>                       "/Brateria.Enterprise.Designer;component/Images/a.sort.png",                    //29,
                ActivityTypes.Validation =>                 "/Brateria.Enterprise.Designer;component/Images/a.validation.png",              //24,
                ActivityTypes.Redaction =>                   "/Brateria.Enterprise.Designer;component/Images/a.zoneremoval.png",             //33,
                ActivityTypes.ZoneSelection =>              "/Brateria.Enterprise.Designer;component/Images/a.zoneselection.png",           //36,
                _ =>                                        "/Brateria.Enterprise.Designer;component/Images/a.settings.png"
            };
        }
    }

    /// <summary>
    /// Returns a string that WPF can convert to a brush, either hex or a named color. Types are
    /// grouped by tint: annotation and recognition-like steps, document-manipulation steps, export
    /// and notification-import steps, review steps, flow steps, error steps and the completion
    /// step. Import and any unlisted type both fall to WhiteSmoke.
    /// </summary>
    public string BackgroundColor 
    {
        get
        {
            // Condition, Scripting and Routing use the eight-digit #AARRGGBB form. Their value is
            // the export group's #B3C0CE with a leading alpha byte of 4D, so these nodes get a
            // translucent version of that color. Each other hex value has six digits and is fully
            // opaque.
            return Activity.ActivityType switch
            {
                ActivityTypes.AnnotationBarcode =>          "#FFEED9",  //10
                ActivityTypes.AnnotationText =>                 "#FFEED9",  //11
                ActivityTypes.Extraction =>                 "#FFEED9",  //13
                ActivityTypes.Classification =>             "#FFEED9",  //17,
                ActivityTypes.Recognition =>                "#FFEED9",  //31,
                ActivityTypes.Redaction =>                   "#FFEED9",  //33,
                ActivityTypes.MipHandler =>         "#FFEED9",  //44
                ActivityTypes.MetadataInventory =>          "#FFEED9",  //48,
                ActivityTypes.MetadataCleaning =>           "#FFEED9",  //49,
                ActivityTypes.ZoneRemoval =>                "#FFEED9",  //53,

                ActivityTypes.Separation =>                   "#FDAC41",  //14,
                ActivityTypes.Merging =>                      "#FDAC41",  //15,	
                ActivityTypes.Conversion =>                    "#FDAC41",  //16,
                ActivityTypes.Removal =>                    "#FDAC41",  //23,
                ActivityTypes.FileInsertion =>              "#FDAC41",  //25,
                ActivityTypes.DupRemoval =>           "#FDAC41",  //38,
                ActivityTypes.Packaging =>                    "#FDAC41",  //28,
                ActivityTypes.Sorting =>                       "#FDAC41",  //29,
                ActivityTypes.PdfTagging =>                 "#FDAC41",  //46
                ActivityTypes.StufImporter =>                 "#FDAC41",  //42,

                ActivityTypes.ExportGeneral =>                     "#B3C0CE",  //1, 
                ActivityTypes.NotificationsImpFw =>             "#B3C0CE",  //2,
                ActivityTypes.NotificationsImpReply =>          "#B3C0CE",  //3,
                ActivityTypes.NotificationsImpOther =>          "#B3C0CE",  //4,
                ActivityTypes.Archiving =>                    "#B3C0CE",  //8,
                ActivityTypes.ExportKofaxCapture =>                "#B3C0CE",  //19,
                ActivityTypes.ExportAlfresco =>             "#B3C0CE",  //27,
                ActivityTypes.ExportExtInfo =>                  "#B3C0CE",  //40,
                ActivityTypes.StufExporter =>                 "#B3C0CE",  //43,
                ActivityTypes.ElasticFeeder =>              "#B3C0CE",  //47,
                ActivityTypes.SoevCollectionFeeder =>              "#B3C0CE",  //52,

                ActivityTypes.Validation =>                 "#E2ECFF",  //24,
                ActivityTypes.ZoneSelection =>              "#E2ECFF",  //36,
                ActivityTypes.DocReview =>             "#E2ECFF",  //37,

                ActivityTypes.Condition =>                       "#4DB3C0CE",  //-10
                ActivityTypes.Scripting =>                     "#4DB3C0CE",  //30
                ActivityTypes.Routing =>                    "#4DB3C0CE",  //32,

                ActivityTypes.NotificationsErrFw =>        "#FFDEDE",  //5,
                ActivityTypes.NotificationsErrReply =>     "#FFDEDE",  //6,
                ActivityTypes.NotificationsErrOther =>     "#FFDEDE",  //7,7
                ActivityTypes.ArchivingError =>               "#FFDEDE",  //9,
                ActivityTypes.CompletionError =>        "#FFDEDE",  //-8,
                ActivityTypes.ScriptingError =>                "#FFDEDE",  //39,

                ActivityTypes.CompletionProcessed =>             "#D2FFE8",  //-9

                ActivityTypes.Import => "WhiteSmoke",  //0
                _ => "WhiteSmoke"
            };
        }
    }

    /// <summary>
    /// Every arm, including the default, returns "#475F7B", so this property yields that color for
    /// any ActivityType. The arms follow the same grouping as BackgroundColor, so giving one group
    /// its own text color only means editing that group's lines.
    /// </summary>
    public string ForegroundColor
    {
        get
        {
            return Activity.ActivityType switch
            {
				ActivityTypes.AnnotationBarcode =>          "#475F7B",  //10
                ActivityTypes.AnnotationText =>                 "#475F7B",  //11
                ActivityTypes.Extraction =>                 "#475F7B",  //13
                ActivityTypes.Classification =>             "#475F7B",  //17,
				ActivityTypes.Recognition =>                "#475F7B",  //31,
				ActivityTypes.Redaction =>                   "#475F7B",  //33,
				ActivityTypes.MipHandler =>         "#475F7B",  //44
                ActivityTypes.MetadataInventory =>          "#475F7B",  //48,
                ActivityTypes.MetadataCleaning =>           "#475F7B",  //49,
                ActivityTypes.ZoneRemoval =>                "#475F7B",  //53,

                ActivityTypes.Separation =>                   "#475F7B",  //14,
                ActivityTypes.Merging =>                      "#475F7B",  //15,	
                ActivityTypes.Conversion =>                    "#475F7B",  //16,
                ActivityTypes.Removal =>                    "#475F7B",  //23,
				ActivityTypes.FileInsertion =>              "#475F7B",  //25,
				ActivityTypes.DupRemoval =>           "#475F7B",  //38,
				ActivityTypes.Packaging =>                    "#475F7B",  //28,
				ActivityTypes.Sorting =>                       "#475F7B",  //29,
                ActivityTypes.PdfTagging =>                 "#475F7B",  //46
                ActivityTypes.StufImporter =>                 "#475F7B",  //42,

                ActivityTypes.ExportGeneral =>                     "#475F7B",  //1,
                ActivityTypes.NotificationsImpFw =>             "#475F7B",  //2,
                ActivityTypes.NotificationsImpReply =>          "#475F7B",  //3,
                ActivityTypes.NotificationsImpOther =>          "#475F7B",  //4,
				ActivityTypes.Archiving =>                    "#475F7B",  //8,	
				ActivityTypes.ExportKofaxCapture =>                "#475F7B",  //19,
				ActivityTypes.ExportAlfresco =>             "#475F7B",  //27,
				ActivityTypes.ExportExtInfo =>                  "#475F7B",  //40,
				ActivityTypes.StufExporter =>                 "#475F7B",  //43,
                ActivityTypes.ElasticFeeder =>              "#475F7B",  //47,
                ActivityTypes.SoevCollectionFeeder =>              "#475F7B",  //52,

				ActivityTypes.Validation =>                 "#475F7B",  //24,
				ActivityTypes.ZoneSelection =>              "#475F7B",  //36,
				ActivityTypes.DocReview =>             "#475F7B",  //37,

                ActivityTypes.Condition =>                       "#475F7B",            //-10
                ActivityTypes.Scripting =>                     "#475F7B",            //30
                ActivityTypes.Routing =>                    "#475F7B",            //32,

                ActivityTypes.NotificationsErrFw =>        "#475F7B",            //5,
                ActivityTypes.NotificationsErrReply =>     "#475F7B",            //6,
                ActivityTypes.NotificationsErrOther =>     "#475F7B",            //7,7
				ActivityTypes.ArchivingError =>               "#475F7B",            //9,
				ActivityTypes.CompletionError =>        "#475F7B",            //-8,
				ActivityTypes.ScriptingError =>                "#475F7B",            //39,

                ActivityTypes.CompletionProcessed =>             "#475F7B",            //-9
				ActivityTypes.Import =>                    "#475F7B",            //0
                _ => "#475F7B"
            };
        }
    }

    /// <summary>
    /// Dims nodes whose activity uses default settings so they stand out from configured ones. A
    /// value of 0.25 renders the node at a quarter of full opacity.
    /// </summary>
    public double Opacity
    {
        get
        {
            // ActivitySettings may be null. The null-conditional yields null, which ?? turns into
            // false, so a node without settings is drawn fully opaque. For example,
            // ActivitySettings null gives 1, and IsDefault true gives 0.25.
            if (Activity.ActivitySettings?.IsDefault ?? false)
            {
                return 0.25;    
            }

            return 1;
        }
    }

    /// <summary>
    /// Two-way bound position of the node on the design surface. It uses the activity's
    /// DesignPositionX/Y as the stored layout, so the position persists with the activity rather
    /// than with this view model.
    /// </summary>
    public Point Position 
    { 
        get
        {
            // Point is a struct, so these assignments update only the field. The getter then
            // returns a copy, and changing X or Y on that copy neither moves the node nor touches
            // the activity. Resyncing on each read means a change made directly to the activity's
            // design fields shows up on the next read. No notification is raised for such a
            // change, though.
            _position.X = Activity.DesignPositionX;
            _position.Y = Activity.DesignPositionY;

            return _position; 
        }
        // Writing the new point into both the field and the activity keeps the two in step. For
        // example, setting (120, 40) leaves DesignPositionX at 120 and DesignPositionY at 40
        // before PropertyChanged("Position") tells bindings to reread.
        set
        {
            _position = value;
            Activity.DesignPositionX = value.X;
            Activity.DesignPositionY = value.Y;
            // Raised after the activity is updated, so a handler that reads Position sees the new
            // coordinates rather than the old ones.
            OnPropertyChanged(nameof(Position));
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Every property named here is computed from Activity on each get, so raising PropertyChanged
    /// is enough to make bindings reread the current values. Icon, BackgroundColor, ForegroundColor
    /// and Position are not notified here, so bindings to those keep their last value until
    /// something else raises their change.
    /// </summary>
    internal virtual void RefreshView()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(SettingsName));
        OnPropertyChanged(nameof(Opacity));
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Produces two lines, the activity name above its settings name. For example, Name "Sort A"
    /// and SettingsName "Default" give "Sort A" + Environment.NewLine + "Default". String
    /// concatenation treats a null part as empty, so a missing name or settings name leaves that
    /// line blank instead of throwing.
    /// </summary>
    public override string ToString()
    {
        return Name + Environment.NewLine + SettingsName;
    }

    #endregion
}
