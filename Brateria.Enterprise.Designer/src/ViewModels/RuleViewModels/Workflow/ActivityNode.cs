/*
 * A diagram-node view model for one workflow activity. It derives its visibility flags from the
 * activity's design detail level and activity type. It builds a text summary of the assigned
 * document types by collecting the types that Classification activities in the same workflow
 * declare. It also opens a dialog that edits the assignment on a clone of the activity and copies
 * the result back only when the user accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.TextFormatting;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Settings.ActivityConditions;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;
using Telerik.Windows.Data;
using Telerik.Windows.Diagrams.Core;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Classification.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class ActivityNode : WorkflowNodeBase
    {
        #region Private members
        /// <summary>
        /// Backing field for the command, created on the first read of ShowDocumentTypesCommand and
        /// reused after that.
        /// </summary>
        private DelegateCommand _showDocumentTypesCommand;
        #endregion

        public ActivityNode(ActivityContainer activity, Core.Settings.Workflow workflow)
            : base(activity, workflow)
        {
        }

        #region Public properties

        /// <summary>
        /// Each of the three layout properties is Visible only for its own DesignDetail value
        /// (Basic, Extended, Advanced), so at most one of them shows at a time.
        /// </summary>
        public System.Windows.Visibility LayoutSmallVisibility
        {
            get
            {
                return Activity.DesignDetail != ActivityContainerBase.DesignDetails.Basic ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility LayoutMediumVisibility
        {
            get
            {
                return Activity.DesignDetail != ActivityContainerBase.DesignDetails.Extended ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility LayoutHighVisibility
        {
            get
            {
                return Activity.DesignDetail != ActivityContainerBase.DesignDetails.Advanced ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// True for the five error activity types; several visibility properties below hide options
        /// for these types.
        /// </summary>
        public bool IsError
        {
            get
            {
                return Activity.ActivityType == ActivityTypes.CompletionError || 
                    Activity.ActivityType == ActivityTypes.PiiError || 
                    Activity.ActivityType == ActivityTypes.SendToError || 
                    Activity.ActivityType == ActivityTypes.InventoryError || 
                    Activity.ActivityType == ActivityTypes.MergeError;
            }
        }

        /// <summary>
        /// Builds a multi-line text of the names of the assigned document types, with the script
        /// class appended when the activity's condition is a script.
        /// </summary>
        public string AssignedDocumentTypesString
        {
            get
            {
                var activityConditionSettings = (Activity.ActivityConditionSettings as ActivityConditionSettings);
                var scriptSettings = activityConditionSettings.ActivityConditionTypeObject as ActivityConditionTypeScript;

                // "<No filter>" appears only when both the document-type filter is off and no
                // script condition exists; with a script but the filter off, the name list below
                // is still built.
                if (!Activity.IsEnableAssignedDocumentTypes && scriptSettings == null)
                    return "<No filter>";

                // Seeded with an "Unclassified" entry so it can be matched by id like any declared
                // type.
                var documentTypes = new List<DocumentType>(){ new DocumentType("Unclassified") };

                // Scans at most the first 101 activities: with 5 activities i runs 0..4, and with
                // 200 activities it stops at 100.
                for(var i = 0; i <= Math.Min(100,Workflow.Activities.Count-1); i++)
                {
                    if (Workflow.Activities[i].ActivityType == ActivityTypes.Classification)
                    {
                        foreach(var type in (Workflow.Activities[i].ActivitySettings as ClassificationSettings).DocumentTypes)
                        {
                            // Removes any earlier entry with the same id, the seeded one included,
                            // so a type declared by several classification activities appears
                            // once, under the name from the last one scanned.
                            documentTypes.RemoveAll(p => p.Id.Equals(type.Id) || p.Id.Equals(type.Id) && !p.Id.Equals(Guid.Empty));
                            documentTypes.Add(type);
                        }
                    }
                }

                // Keeps only the types whose id is among the assigned ids, in the order they were
                // collected rather than the order of the assigned ids.
                var result = documentTypes
                    .Where(p => p != null && Activity.AssignedDocumentTypeIds.Any(q => q.Equals(p.Id)))
                    .Select(p => p.Name)
                    .ToList();

                // The blank entry becomes an empty line after joining, e.g. "Invoice", "Letter",
                // "", "Script: X".
                if (scriptSettings != null)
                {
                    result.Add("");
                    result.Add("Script: " + scriptSettings.ScriptClass);
                }

                return string.Join(Environment.NewLine, result);
                
            }
        }

        /// <summary>
        /// Shown only when the activity's settings object implements IExportSettings.
        /// </summary>
        public System.Windows.Visibility StoreInStatisticsVisibility
        {
            get
            {
                if (Activity.ActivitySettings is IExportSettings)
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden for the error types and for ContentFilter; PreventNoDocsVisibility below uses the
        /// same rule.
        /// </summary>
        public System.Windows.Visibility StoreBatchStateVisibility
        {
            get
            {
                return IsError || Activity.ActivityType == ActivityTypes.ContentFilter ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility PreventNoDocsVisibility
        {
            get
            {
                return IsError || Activity.ActivityType == ActivityTypes.ContentFilter ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        
        /// <summary>
        /// Hidden for the five error types plus ContentFilter and Import, which is the IsError set
        /// with two additions.
        /// </summary>
        public System.Windows.Visibility DocumentTypesVisibility
        {
            get
            {
                return Activity.ActivityType == ActivityTypes.CompletionError ||
                    Activity.ActivityType == ActivityTypes.InventoryError || 
                    Activity.ActivityType == ActivityTypes.PiiError || 
                    Activity.ActivityType == ActivityTypes.SendToError || 
                    Activity.ActivityType == ActivityTypes.MergeError ||
                    Activity.ActivityType == ActivityTypes.ContentFilter || 
                    Activity.ActivityType == ActivityTypes.Import ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        public DelegateCommand ShowDocumentTypesCommand
        {
            get
            {
                // The command can always execute.
                if (_showDocumentTypesCommand == null)
                {
                    _showDocumentTypesCommand = new DelegateCommand(p => ShowDocumentTypes(), p => true);
                }
                return _showDocumentTypesCommand;
            }
        }
        void ShowDocumentTypes()
        {
            // Editing a clone means cancelling the dialog leaves Activity unchanged.
            var clonedActivity = ObjectCopier.Clone<ActivityContainer>(Activity);
            var dialog = new DocumentTypesDialog();
            var viewModel = new DocumentTypesDialogViewModel(Workflow, clonedActivity);
            dialog.DataContext = viewModel;
            // The dialog is owned by the application's first window.
            dialog.Owner = System.Windows.Application.Current.Windows[0];
            dialog.ShowDialog();
            if (dialog.DialogResult ?? false)
            {
                Activity.IsEnableAssignedDocumentTypes = clonedActivity.IsEnableAssignedDocumentTypes;
                // Clears and refills the existing id list in place rather than replacing it, so
                // any holder of that list sees the new ids.
                Activity.AssignedDocumentTypeIds.Clear();
                Activity.AssignedDocumentTypeIds.AddRange(clonedActivity.AssignedDocumentTypeIds);
                Activity.ActivityConditionSettings = clonedActivity.ActivityConditionSettings;
            }
            // Raised whether or not the dialog was accepted.
            OnPropertyChanged("AssignedDocumentTypesString");
        }

  #endregion

    }
}
