/*
 * Chooses the template for each node of the main navigation tree from the bound view model's type.
 * It uses the same first-match-wins is-checks as the main content selector, but over fewer types.
 * Application, configuration, logging, account properties and rules flow nodes use
 * HierarchicalDataTemplate properties, which can supply child items so those nodes expand. The
 * other nodes use plain DataTemplates and show as leaves.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    public class MainTreeViewTemplateSelector : DataTemplateSelector
    {
        public HierarchicalDataTemplate ApplicationTemplate { get; set; }
        public HierarchicalDataTemplate ConfigurationTemplate { get; set; }
        /// <summary>
        /// ServiceTemplate, LicenseTemplate, ScriptingTemplate and ValidateTemplate are plain
        /// templates, so those nodes carry no child items.
        /// </summary>
        public DataTemplate ServiceTemplate { get; set; }
        public DataTemplate LicenseTemplate { get; set; }
        public DataTemplate ScriptingTemplate { get; set; }
        public HierarchicalDataTemplate ProfilesTemplate { get; set; }
        public DataTemplate ValidateTemplate { get; set; }

        public HierarchicalDataTemplate LoggingTemplate { get; set; }
        public HierarchicalDataTemplate AccountPropertiesTemplate { get; set; }
        public HierarchicalDataTemplate RulesflowTemplate { get; set; }
        public DataTemplate AccountsTemplate { get; set; }

        /// <summary>
        /// HierarchicalDataTemplate derives from DataTemplate, so both kinds can be returned here.
        /// Types not listed, such as profile activity view models, fall through to the base result,
        /// which is null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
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
            if (item is ViewModels.RuleViewModels.RuleFlow.RulesflowViewModel)
            {
                return RulesflowTemplate;
            }
            if (item is ViewModels.MainViewModels.AccountsViewModels.BaseAccountsViewModel)
            {
                return AccountsTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
