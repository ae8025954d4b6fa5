/*
 * Picks the data template for the main content area from the runtime type of the bound view model.
 * SelectTemplate runs a chain of type tests in a fixed order and returns the template property
 * paired with the first test that passes. The templates come from whoever configures the selector.
 * Each test is an is-check, so subclasses of a listed type get that type's template, and a
 * template property left unset yields null for its items. Items that match no test, including
 * null, go to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    /// <summary>
    /// Extends the WPF DataTemplateSelector, so WPF calls SelectTemplate when a control using this
    /// selector needs a template for its content.
    /// </summary>
    public class MainContentTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Templates for the top-level designer sections; each is returned unchanged, so one left
        /// unset makes SelectTemplate return null for the matching view model.
        /// </summary>
        public DataTemplate ApplicationTemplate { get; set; }
        public DataTemplate ConfigurationTemplate { get; set; }
        public DataTemplate ServiceTemplate { get; set; }
        public DataTemplate LicenseTemplate { get; set; }
        public DataTemplate ScriptingTemplate { get; set; }
        public DataTemplate ProfilesTemplate { get; set; }
        public DataTemplate ValidateTemplate { get; set; }
        public DataTemplate LoggingTemplate { get; set; }
        public DataTemplate TriggerFileTextTemplate { get; set; }
        public DataTemplate TriggerFileXmlTemplate { get; set; }

        /// <summary>
        /// Templates for account-level views: account properties, the workflow list and profile
        /// selection.
        /// </summary>
        public DataTemplate AccountPropertiesTemplate { get; set; }
        public DataTemplate WorkflowsTemplate { get; set; }
        public DataTemplate ProfileSelectTemplate { get; set; }

        /// <summary>
        /// Templates for the rule editors: the rules flow diagram, a single workflow and rule
        /// settings.
        /// </summary>
        public DataTemplate RulesflowTemplate { get; set; }
        public DataTemplate WorkflowTemplate { get; set; }
        public DataTemplate RuleSettingsTemplate { get; set; }

        public DataTemplate AccountsTemplate { get; set; }

        /// <summary>
        /// Templates for the settings panels of individual profile activities; each is paired with
        /// one view model type in SelectTemplate.
        /// </summary>
        public DataTemplate ConvertSettingsTemplate { get; set; }
        public DataTemplate ExtractionSettingsTemplate { get; set; }
        public DataTemplate ValidationSettingsTemplate { get; set; }
        public DataTemplate SelectionListValidationSettingsTemplate { get; set; }
        public DataTemplate ZoneSelectionSettingsTemplate { get; set; }
        public DataTemplate DocReviewSettingsTemplate { get; set; }
        public DataTemplate FileInsertionTemplate { get; set; }
        public DataTemplate StufImportTemplate { get; set; }
        public DataTemplate StufExportTemplate { get; set; }
        public DataTemplate DossierManagerExportTemplate { get; set; }
        public DataTemplate AgentTemplate { get; set; }
        public DataTemplate ElasticFeederTemplate { get; set; }
        public DataTemplate SoevTemplate { get; set; }
        public DataTemplate MipTemplate { get; set; }

        /// <summary>
        /// More activity settings templates; ScriptTemplate here serves ScriptActivityViewModel,
        /// while ScriptingTemplate above serves the top-level ScriptingViewModel.
        /// </summary>
        public DataTemplate SeparationTemplate { get; set; }
        public DataTemplate MergeTemplate { get; set; }
        public DataTemplate MetadataCleaningTemplate { get; set; }
        public DataTemplate MetadataInventoryTemplate { get; set; }
        public DataTemplate InventoryTemplate { get; set; }
        public DataTemplate DupRemovalTemplate { get; set; }
        public DataTemplate PackageTemplate { get; set; }
        public DataTemplate SortTemplate { get; set; }
        public DataTemplate ScriptTemplate { get; set; }
        public DataTemplate RemovalTemplate { get; set; }
        public DataTemplate ZoneRemovalTemplate { get; set; }
        public DataTemplate RedactionTemplate { get; set; }
        public DataTemplate RecognitionTemplate { get; set; }
        public DataTemplate RoutingTemplate { get; set; }
        public DataTemplate ClassificationTemplate { get; set; }
        public DataTemplate EmailNotificationTemplate { get; set; }
        public DataTemplate ArchivingTemplate { get; set; }
        public DataTemplate ExtInfoExportTemplate { get; set; }
        public DataTemplate BarcodeAnnotationTemplate { get; set; }
        public DataTemplate TextAnnotationTemplate { get; set; }

        /// <summary>
        /// Import and export settings templates; ContentSettingsTemplate covers every
        /// BaseImportSettingsViewModel subclass.
        /// </summary>
        public DataTemplate ContentSettingsTemplate { get; set; }
        public DataTemplate GeneralSettingsTemplate { get; set; }
        public DataTemplate AlfrescoSettingsTemplate { get; set; }
        public DataTemplate KcSettingsTemplate { get; set; }

        /// <summary>
        /// The order of the checks decides the result when an item passes more than one, because
        /// the first passing test returns at once and later tests are never reached. To change the
        /// template for a type, edit its single check; to add a type that derives from a listed
        /// one, place its check above the check for its base type.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Matches any subclass of BaseApplicationViewModel, so every application view model
            // shares ApplicationTemplate.
            if (item is ViewModels.MainViewModels.ApplicationViewModels.BaseApplicationViewModel)
            {
                return ApplicationTemplate;
            }
            if (item is ViewModels.MainViewModels.ConfigurationViewModels.BaseConfigurationViewModel)
            {
                return ConfigurationTemplate;
            }
            if (item is ViewModels.MainViewModels.LicenseViewModels.LicenseViewModel)
            {
                return LicenseTemplate;
            }
            if (item is ViewModels.MainViewModels.ScriptingViewModel)
            {
                return ScriptingTemplate;
            }
            // This is the main-level ValidationViewModel from MainViewModels.ValidationViewModels,
            // distinct from the profile ValidationSettingsViewModel tested further down.
            if (item is ViewModels.MainViewModels.ValidationViewModels.ValidationViewModel)
            {
                return ValidateTemplate;
            }
            if (item is ViewModels.MainViewModels.ServiceViewModel)
            {
                return ServiceTemplate;
            }
            if (item is ViewModels.MainViewModels.LoggingViewModel)
            {
                return LoggingTemplate;
            }
            if (item is ViewModels.MainViewModels.AccountPropertiesViewModels.AccountPropertiesViewModel)
            {
                return AccountPropertiesTemplate;
            }
            if (item is ViewModels.MainViewModels.WorkflowsViewModels.WorkflowsViewModel)
            {
                return WorkflowsTemplate;
            }
            // BaseProfileSelectViewModel is a base type, so every profile selection variant shows
            // ProfileSelectTemplate.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels.BaseProfileSelectViewModel)
            {
                return ProfileSelectTemplate;
            }
            if (item is ViewModels.RuleViewModels.RuleFlow.RulesflowViewModel)
            {
                return RulesflowTemplate;
            }
            if (item is ViewModels.RuleViewModels.RuleSettingsViewModels.RuleSettingsViewModel)
            {
                return RuleSettingsTemplate;
            }
            // WorkflowViewModel is a single workflow under RuleViewModels.Workflow; the
            // WorkflowsViewModel list from MainViewModels is tested above and gets
            // WorkflowsTemplate.
            if (item is ViewModels.RuleViewModels.Workflow.WorkflowViewModel)
            {
                return WorkflowTemplate;
            }
            // From here on, the checks cover the settings view models of profile activities, each
            // mapped to one template.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConvertSettingsViewModel)
            {
                return ConvertSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels.ExtractionSettingsViewModel)
            {
                return ExtractionSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels.ValidationSettingsViewModel)
            {
                return ValidationSettingsTemplate;
            }
            // A SelectionListValidationSettingsViewModel reaches this check only if the
            // ValidationSettingsViewModel test above did not already match it.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels.SelectionListValidationSettingsViewModel)
            {
                return SelectionListValidationSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels.ZoneSelectionSettingsViewModel)
            {
                return ZoneSelectionSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels.DocReviewSettingsViewModel)
            {
                return DocReviewSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.FileInsertSettingsViewModels.FileInsertionViewModel)
            {
                return FileInsertionTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.StufViewModels.StufImportViewModel)
            {
                return StufImportTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.StufViewModels.StufExportViewModel)
            {
                return StufExportTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels.DossierManagerViewModel)
            {
                return DossierManagerExportTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.AgentViewModels.AgentViewModel)
            {
                return AgentTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ElasticFeederViewModels.ElasticFeederViewModel)
            {
                return ElasticFeederTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.SoevViewModels.SoevViewModel)
            {
                return SoevTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.MipViewModels.MipViewModel)
            {
                return MipTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.SeparationViewModels.SeparationViewModel)
            {
                return SeparationTemplate;
            }
            // The merge, metadata cleaning, metadata inventory and inventory view models sit
            // directly in the ProfileViewModels namespace rather than in a sub-namespace; matching
            // still covers the type and anything derived from it.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.MergeViewModel)
            {
                return MergeTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.MetadataCleaningViewModel)
            {
                return MetadataCleaningTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.MetadataInventoryViewModel)
            {
                return MetadataInventoryTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.InventoryViewModel)
            {
                return InventoryTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels.DupRemovalViewModel)
            {
                return DupRemovalTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.PackageViewModel)
            {
                return PackageTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.SortViewModels.SortViewModel)
            {
                return SortTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels.RemovalViewModel)
            {
                return RemovalTemplate;
            }
            // The namespace segment and the class share the name ZoneRemovalViewModel, so the full
            // path repeats it.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ZoneRemovalViewModel.ZoneRemovalViewModel)
            {
                return ZoneRemovalTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.RedactionViewModels.RedactionViewModel)
            {
                return RedactionTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.RecognitionViewModel)
            {
                return RecognitionTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.RoutingViewModels.RoutingViewModel)
            {
                return RoutingTemplate;
            }
            // ScriptActivityViewModel gets ScriptTemplate, not ScriptingTemplate; the latter
            // belongs to the main-level ScriptingViewModel tested near the top.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ScriptSettingsViewModels.ScriptActivityViewModel)
            {
                return ScriptTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.ClassificationViewModel)
            {
                return ClassificationTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.EmailNotificationViewModels.EmailNotificationViewModel)
            {
                return EmailNotificationTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ArchivingViewModel)
            {
                return ArchivingTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ExtInfoExportViewModel)
            {
                return ExtInfoExportTemplate;
            }
            // For export settings, the general settings view model from the Xml export namespace
            // gets GeneralSettingsTemplate, and the Kc one gets KcSettingsTemplate.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels.GeneralSettingsViewModel)
            {
                return GeneralSettingsTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels.KcSettingsViewModel)
            {
                return KcSettingsTemplate;
            }
            // Barcode and text annotation view models each have their own template.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels.BarcodeAnnotationViewModel)
            {
                return BarcodeAnnotationTemplate;
            }
            if (item is ViewModels.RuleViewModels.ProfileViewModels.AnnotationViewModels.TextAnnotationViewModel)
            {
                return TextAnnotationTemplate;
            }
            // Every import settings view model deriving from BaseImportSettingsViewModel shares
            // ContentSettingsTemplate, so any difference between import kinds is left to that one
            // template.
            if (item is ViewModels.RuleViewModels.ProfileViewModels.ImportViewModels.BaseImportSettingsViewModel)
            {
                return ContentSettingsTemplate;
            }
            // Accounts come last, after every profile check, so an accounts view model is matched
            // only after all other tests have failed.
            if (item is ViewModels.MainViewModels.AccountsViewModels.BaseAccountsViewModel)
            {
                return AccountsTemplate;
            }

            // Reached when no test matched, which includes a null item since is-checks fail on
            // null; the WPF base implementation returns null, leaving the control to its default
            // template lookup.
            return base.SelectTemplate(item, container);
        }
    }
}
