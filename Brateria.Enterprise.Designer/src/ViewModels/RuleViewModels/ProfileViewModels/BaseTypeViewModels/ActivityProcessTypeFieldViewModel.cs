/*
 * Lets the user pick an extraction field name for an ActivityProcessTypeField node. Candidate
 * names are built once, lazily. The code walks up the tree to the nearest workflow and the nearest
 * profile-select ancestor. It then collects fields of the configured field type from the
 * PdfTagging activities that HasEndPointActivity links to the profile's activity container.
 * Changing the name notifies the parent so it recomputes its Name and ErrDesc.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels
{
    public class ActivityProcessTypeFieldViewModel : TreeViewItemViewModel
    {
        #region Constructor

        public ActivityProcessTypeFieldViewModel(TreeViewItemViewModel parent, ActivityProcessTypeField sepType) : base(parent, false, "")
        {
            Settings = sepType;
        }

        #endregion Constructor

        #region Properties

        public ActivityProcessTypeField Settings { get; set; }

        public string ExtractionFieldName
        {
            // Returns the list's spelling of the stored name, matched case-insensitively, or null
            // when it is not listed. For example, a stored "invoiceno" with "InvoiceNo" in the
            // list yields "InvoiceNo".
            get
            { return ExtractionFieldNamesList.FirstOrDefault(p => !string.IsNullOrWhiteSpace(Settings.ExtractionFieldName) && p.Equals(Settings.ExtractionFieldName, System.StringComparison.OrdinalIgnoreCase)); }
            set
            {
                // This comparison is ordinal and case-sensitive, so picking "InvoiceNo" over a
                // stored "invoiceno" still writes and notifies.
                if (value == Settings.ExtractionFieldName)
                { return; }

                Settings.ExtractionFieldName = value;
                OnPropertyChanged(nameof(ExtractionFieldName));
                Parent?.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }

        public List<string> ExtractionFieldNamesList
        {
            get
            {
                // Built only on the first read and then cached, so activities or fields added
                // later do not appear in this instance.
                if (_extractionFieldNamesList == null)
                {
                    _extractionFieldNamesList = new List<string>();

                    // These are two independent walks. The first finds the closest ancestor
                    // implementing IWorkflowViewModel; the second finds the closest
                    // BaseProfileSelectViewModel.
                    TreeViewItemViewModel workflow = Parent;
                    while (workflow != null && workflow as IWorkflowViewModel == null)
                    { workflow = workflow.Parent; }

                    TreeViewItemViewModel parent = Parent;
                    while ((parent != null) && ((parent as BaseProfileSelectViewModel) == null))
                    { parent = parent.Parent; }

                    if (workflow != null)
                    {
                        IWorkflow _iFlow = (workflow as IWorkflowViewModel).IWorkflow;
                        // Only activities whose settings exist and are not marked default are
                        // considered.
                        List<IActivityContainer> containers = _iFlow.Activities.Where(p => p.ActivitySettings != null && !p.ActivitySettings.IsDefault).ToList();

                        List<IActivityContainer> parentEndPointContainers = new List<IActivityContainer>();
                        foreach (IActivityContainer container in containers)
                        {
                            // The Contains guard keeps each qualifying container once.
                            if (_iFlow.HasEndPointActivity(container, (parent as BaseProfileSelectViewModel).ActivityContainer) && !parentEndPointContainers.Contains(container))
                            { parentEndPointContainers.Add(container); }
                        }

                        // Only PdfTagging activities contribute. Their fields are filtered to
                        // ExtractionFieldType, which stays at the enum's default unless a subclass
                        // sets it.
                        List<IActivityContainer> preTaggingContainers = parentEndPointContainers.Where(p => p.ActivityType == ActivityTypes.PdfTagging).ToList();
                        foreach (IActivityContainer preTaggingContainer in preTaggingContainers)
                        {
                            IExtractionSettings extraction = (preTaggingContainer.ActivitySettings as IExtractionSettings);
                            List<IExtractionField> list = extraction.LoadAllExtractionFields().Where(p => p.FieldType == ExtractionFieldType).ToList();
                            list.ForEach(p => _extractionFieldNamesList.Add(p.Name));
                        }

                        // Duplicates across activities collapse to one entry, and the list is then
                        // sorted with the default string comparer.
                        _extractionFieldNamesList = _extractionFieldNamesList.Distinct().ToList();
                        _extractionFieldNamesList.Sort();
                    }
                    else
                    { _extractionFieldNamesList.Add(Settings.ExtractionFieldName); }

                    // The field is already set at this point, so this property read returns it
                    // rather than rebuilding the list, and the result is de-duplicated again.
                    _extractionFieldNamesList = ExtractionFieldNamesList.Distinct().ToList();
                }
                return _extractionFieldNamesList;
            }
        }

        protected FieldTypes ExtractionFieldType { get; set; }

        #endregion Properties

        private List<string> _extractionFieldNamesList;
    }
}
