/*
 * Code-behind for the designer's main ribbon window. The constructor builds the configuration,
 * copies the connection string, the advanced-mode flag and the validation preview path into
 * MainSettings, then wires window, drag and view-model events. Several docking panes each host a
 * tree. Activating a pane or changing a tree's selection points the shared breadcrumb _rbc and the
 * details pane at that tree, and navigating the breadcrumb selects the matching item in the tree.
 * Validation results jump to the matching pane and open the item for editing. Ribbon toggle
 * buttons follow the panes' visibility, and closing runs in two passes so that unsaved changes can
 * be saved first.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ApplicationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProfilesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.WorkflowsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;
using Brateria.Enterprise.Security.Extensions;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Brateria.Enterprise.Designer
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Set only in the constructor. It holds the merged settings from the JSON files,
        /// environment variables and the secret provider.
        /// </summary>
        public IConfiguration Configuration { get; private set; }

        /// <summary>
        /// The shared breadcrumb. It is captured when the breadcrumb raises Loaded or
        /// CurrentItemChanged. The selection and pane-activation handlers then retarget its
        /// ItemsSource and Path at whichever tree is current.
        /// </summary>
        private RadBreadcrumb _rbc;
        /// <summary>
        /// Becomes true once the save-on-close pass has succeeded. When Close() is called again
        /// from inside the Closing handler, the handler sees the flag, skips the save prompt and
        /// goes straight to cleanup.
        /// </summary>
        private bool _isClosingHandled;

        /// <summary>
        /// Runs once before the first window is created, so the ribbon window theme setting is in
        /// place before any instance is shown.
        /// </summary>
        static MainWindow()
        {
            RadRibbonWindow.IsWindowsThemeEnabled = false;
        }

        /// <summary>
        /// InitializeComponent must come first, because the handler registration below uses named
        /// controls such as treeRulesCollection, and those exist only after the XAML is loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // load brateria.appsettings.json from application root regardless of current working directory
                var baseDir = AppContext.BaseDirectory;
                // The environment name comes from DOTNET_ENVIRONMENT, then ASPNETCORE_ENVIRONMENT,
                // and otherwise defaults to Production. For example, if only
                // ASPNETCORE_ENVIRONMENT=Staging is set, the optional overlay file is
                // brateria.appsettings.Staging.json.
                var env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? Environments.Production;
                // Later sources override earlier ones for the same key. The base file is required,
                // so a missing file throws here. The environment overlay is optional, and
                // environment variables take precedence over both files.
                var builder = new ConfigurationBuilder()
                    .SetBasePath(baseDir)
                    .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true)
                    .AddJsonFile($"brateria.appsettings.{env}.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables();
                // The secret provider is registered after the environment variables, so any keys
                // it supplies win over every earlier source.
                builder.AddBrateriaSecretProvider("Brateria.Enterprise.Designer", env);
                Configuration = builder.Build().ApplyBrateriaRuntimeSecrets(env);

                // Settings for DESIGNER
                MainSettings.MainConnectionString = Configuration.GetConnectionString("Brateria");
                // bool.Parse throws when the key is missing (null) or is not "true"/"false" in any
                // letter case. That failure is caught below together with any error from loading
                // the files.
                MainSettings.IsAdvancedMode = bool.Parse(Configuration.GetSection("designerSettings:isAdvancedMode").Value);
                MainSettings.ValidationPreviewPath = ResolveValidationPreviewPath(
                    Configuration.GetSection("designerSettings:validationPreviewPath").Value);
            }
            catch (Exception ex)
            {
                // Every failure in building or reading the configuration becomes one exception.
                // Its message names the base directory and the messages of the failure and its
                // first inner exception, and the constructor goes no further.
                throw new Exception(
                    $"Error loading brateria.appsettings.json from '{AppContext.BaseDirectory}' : {ex.Message} - {ex.InnerException?.Message}");
            }
            // Assembly resolution failures are handed to AssemblyResolver for the window's
            // lifetime. The closing cleanup removes this hook again.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;


            // Loads the window icon from a resource embedded in this assembly, using a WPF pack
            // URI.
            Icon = new BitmapImage(new Uri("pack://application:,,,/Brateria.Enterprise.Designer;component/Resources/BrateriaWhite.ico"));
            

            AppName.ApplicationName = "Brateria Designer";

            // Loaded syncs the ribbon toggle states with pane visibility. Closing runs the
            // save-then-close flow.
            Loaded += MainWindow_Loaded;
            Closing += Mainwindow_Closing;

            // The final true makes the handler run even for drag-over events that another handler
            // has already marked as handled.
            DragDropManager.AddDragOverHandler(treeRulesCollection, OnDragOverTreeRules, true);

            // Both are static events on view-model types, so any instance that raises them reaches
            // this window and moves the explorer tree to the item concerned.
            BaseAccountsViewModel.AccountPropertiesClicked += BaseAccountsViewModel_AccountPropertiesClicked;
            ValidationListItemViewModel.GotoValidationError += ValidateTreeViewModel_GotoValidationError;

            // Any sender of this message can move the explorer tree to a view-model item by way of
            // ScrollToTreeViewItem.
            MessageHandler.SendActiveTreeViewItem +=
                msg => ScrollToTreeViewItem(msg);
        }

        /// <summary>
        /// Defaults to the preview executable beside the application and resolves relative paths
        /// against the application folder, not the working directory. With a base of C:\App\bin\,
        /// an empty value gives C:\App\bin\Brateria.Enterprise.ValidationPreview.exe and ..\vp.exe
        /// gives C:\App\vp.exe. A rooted path is only normalized.
        /// </summary>
        private static string ResolveValidationPreviewPath(string configuredPath)
        {
            var value = string.IsNullOrWhiteSpace(configuredPath)
                ? "Brateria.Enterprise.ValidationPreview.exe"
                : configuredPath;

            if (!System.IO.Path.IsPathRooted(value))
            {
                value = System.IO.Path.Combine(AppContext.BaseDirectory, value);
            }

            // GetFullPath also collapses "." and ".." segments. That is why a relative value such
            // as ..\vp.exe comes back as a clean absolute path.
            return System.IO.Path.GetFullPath(value);
        }
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Delegates to the shared resolver. It is kept as an instance method so the same
            // delegate can be unsubscribed when the window closes.
            return AssemblyResolver.CurrentDomain_AssemblyResolve(sender, args);
        }

        /// <summary>
        /// Decides whether a tree drop is allowed. The drop becomes a Copy only when there is a
        /// target item and the first dragged item differs from that target. For example, dragging
        /// node A onto node B shows a possible drop, while dragging A onto itself shows "Item
        /// cannot be dropped here".
        /// </summary>
        private void OnDragOverTree(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // If the payload carries no tree drag options, the cast yields null and the outer else
            // does nothing.
            var dragOptions = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (dragOptions != null && dragOptions.DropTargetItem != null)
            {
                //allow dropping only when the target item is not equal to the dragged one
                var item = dragOptions.DraggedItems.First();
                var dragVisual = dragOptions.DragVisual as TreeViewDragVisual;

                // The drop starts out refused, so only the matching branch below can turn it into
                // a Copy.
                dragOptions.DropAction = DropAction.None;
                dragVisual.IsDropPossible = false;
                if (!Equals(dragOptions.DropTargetItem.Item, item) && item != null && dragVisual != null)
                {
                    dragOptions.DropAction = DropAction.Copy;
                    dragVisual.IsDropPossible = true;
                    // Redraws the drag visual so that the changed drop state appears while the
                    // drag is still in progress.
                    dragOptions.UpdateDragVisual();
                }
                else
                    if (dragVisual != null)
                    dragVisual.DropActionText = "Item cannot be dropped here";
            }
            else
            {
                if (dragOptions != null)
                {
                    dragOptions.DropAction = DropAction.None;
                    var dragVisual = dragOptions.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                        dragVisual.DropActionText = "Item cannot be dropped here";
                    }
                }
            }
        }

        /// <summary>
        /// Registered on the rules tree in the constructor. The body takes no action.
        /// </summary>
        private void OnDragOverTreeRules(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
        }

        private void BaseAccountsViewModel_AccountPropertiesClicked(AccountPropertiesViewModel item, object o)
        {
            ScrollToTreeViewItem(item);
        }

        /// <summary>
        /// Builds a backslash-separated path by walking Parent links up to the root. For example,
        /// an item "Invoices" under "Accounts" under "Configuration" gives
        /// "Configuration\Accounts\Invoices". Each Name must match the tree's path segment at that
        /// level for the lookup to succeed.
        /// </summary>
        public void ScrollToTreeViewItem(TreeViewItemViewModel item)
        {
            var path = item.Name;
            item = item.Parent;
            while (item != null)
            {
                path = item.Name + @"\" + path;
                item = item.Parent;
            }
            ScrollToTPath(path);
        }

        private void ScrollToTPath(string path)
        {
            // GetItemByPath returns null when no node matches the path. In that case nothing is
            // selected or expanded.
            var item = xTreeView.GetItemByPath(path);

            if (item != null)
            {
                item.IsSelected = true;
                item.IsExpanded = true;
            }
        }

        private void ScrollToTreeViewItemRule(ValidateResult result)
        {
        }
        /// <summary>
        /// Opens the editor for one profile. The method finds the profiles node among the first
        /// root's children, takes its child whose name contains "Outgoing", selects the settings
        /// profile with the given id, and runs EditProfileCommand with false. Each First call
        /// throws when nothing matches, and errMessage is not read.
        /// </summary>
        protected void LoadTreeSelectedByOutgoingMailSetting(Guid id, string errMessage)
        {
            var sm = DataContext as MainViewModel;
            var itemX = sm.FindViewModelByType(sm.TreeViewItems[0].Children, typeof(BaseProfilesViewModel));
            var selected = itemX.Children.First(p => p.Name.Contains("Outgoing")) as BaseProfileSelectViewModel;
            selected.SelectedProfile = selected.SettingsProfiles.First(p => p.Id.Equals(id));
            selected.EditProfileCommand.Execute(false);
            return;
        }

        /// <summary>
        /// Moves the UI to the object a validation result refers to. The explorer tree must have
        /// the configuration node as its first root, with the accounts node as that root's first
        /// child. Every exception on the way, such as a missing item or a failed cast, is caught
        /// and ignored, so the jump then does nothing.
        /// </summary>
        private void ValidateTreeViewModel_GotoValidationError(ValidateResult result, object b)
        {
            try
            {
                var datacontext = DataContext as MainViewModel;
                var itemConfiguration = datacontext.TreeViewItems[0];
                var itemRules = itemConfiguration.Children[0];

                switch (result.ObjectType)
                {
                    case ValidateResult.ObjectTypes.Account:
                        paneExplorer.IsActive = true;
                        // Every child is cast to AccountPropertiesViewModel. If no account
                        // matches, ma is null, and ScrollToTreeViewItem throws at its first line.
                        // The catch below absorbs that exception.
                        var ma = itemRules.Children.FirstOrDefault(p => (p as AccountPropertiesViewModel).BaseAccount.Id.Equals(result.ObjectId));
                        ScrollToTreeViewItem(ma);
                        break;
                    case ValidateResult.ObjectTypes.RulesFlow:
                        paneExplorer.IsActive = true;
                        var fs = itemRules.Children.FirstOrDefault(p => (p as AccountPropertiesViewModel).BaseAccount.Id == result.ObjectId);
                        // For a rule flow the account node itself is not selected. The first child
                        // under the matching account is selected instead.
                        ScrollToTreeViewItem(fs.Children.First());
                        break;
                    case ValidateResult.ObjectTypes.Configuration:
                        paneExplorer.IsActive = true;
                        ScrollToTreeViewItem(itemConfiguration);
                        break;
                    case ValidateResult.ObjectTypes.Logging:
                        paneExplorer.IsActive = true;
                        ScrollToTreeViewItem(datacontext.TreeViewItems.First(p => p is LoggingViewModel));
                        break;
                    case ValidateResult.ObjectTypes.License:
                        paneExplorer.IsActive = true;
                        ScrollToTreeViewItem(datacontext.TreeViewItems.First(p => p is LicenseViewModel));
                        break;
                    case ValidateResult.ObjectTypes.Rules:
                        paneExplorer.IsActive = true;
                        ScrollToTreeViewItem(itemConfiguration.Children[0]);
                        break;
                    case ValidateResult.ObjectTypes.Script:
                        paneExplorer.IsActive = true;
                        ScrollToTreeViewItemRule(result);
                        break;
                    // The pane is unhidden and the ribbon toggle is checked before the pane is
                    // activated, so the toggle matches the visible pane. The loop then searches
                    // each locator group for the id. On the first match it selects the group, then
                    // the item, and opens its editor.
                    case ValidateResult.ObjectTypes.Locator:
                        paneLocatorsExplorer.IsHidden = false;
                        ribbonLocators.IsChecked = true;
                        paneLocatorsExplorer.IsActive = true;
                        foreach (var cx in (
                            ((paneLocatorsExplorer.DataContext as MainViewModel).LocatorsCollectionViewModel.TreeViewItems)))
                        {
                            // FirstOrDefault only tests whether this group holds the id. The First
                            // call below looks up the same item again, this time to select it.
                            var l = cx.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                (paneLocatorsExplorer.DataContext as MainViewModel).LocatorsCollectionViewModel.SelectedItem = cx;
                                cx.SelectedItem = cx.Items.First(p => p.Id.Equals(result.ObjectId));
                                cx.SelectedItem.EditItem();
                                // This break leaves only the foreach. The break after the loop
                                // then ends the switch case.
                                break;
                            }
                        }
                        break;
                    case ValidateResult.ObjectTypes.Database:
                        paneDatabasesExplorer.IsHidden = false;
                        ribbonDatabases.IsChecked = true;
                        paneDatabasesExplorer.IsActive = true;
                        foreach (var cx in (
                            ((paneDatabasesExplorer.DataContext as MainViewModel).DatabasesCollectionViewModel.TreeViewItems)))
                        {
                            var db = cx.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (db != null)
                            {
                                (paneDatabasesExplorer.DataContext as MainViewModel).DatabasesCollectionViewModel.SelectedItem = cx;

                                cx.SelectedItem = cx.Items.First(p => p.Id.Equals(result.ObjectId));
                                // Database items are opened with EditItem(true). The other
                                // collection types call EditItem with no argument.
                                cx.SelectedItem.EditItem(true);
                                break;
                            }
                        }
                        break;
                    case ValidateResult.ObjectTypes.ValidationRule:
                        paneValidationRulesExplorer.IsHidden = false;
                        ribbonValidationRules.IsChecked = true;
                        paneValidationRulesExplorer.IsActive = true;
                        foreach (var va in (
                            ((paneValidationRulesExplorer.DataContext as MainViewModel).ValidationRulesCollectionViewModel.TreeViewItems)))
                        {
                            var l = va.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                (paneValidationRulesExplorer.DataContext as MainViewModel).ValidationRulesCollectionViewModel.SelectedItem = va;

                                va.SelectedItem = va.Items.First(p => p.Id.Equals(result.ObjectId));
                                va.SelectedItem.EditItem();
                                break;
                            }
                        }
                        break;
                    case ValidateResult.ObjectTypes.FieldFormatter:
                        paneFieldFormattersExplorer.IsHidden = false;
                        ribbonFieldFormatters.IsChecked = true;
                        paneFieldFormattersExplorer.IsActive = true;
                        foreach (var cx in (
                            ((paneFieldFormattersExplorer.DataContext as MainViewModel).FieldFormattersCollectionViewModel.TreeViewItems)))
                        {
                            var l = cx.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                (paneFieldFormattersExplorer.DataContext as MainViewModel).FieldFormattersCollectionViewModel.SelectedItem = cx;

                                cx.SelectedItem = cx.Items.First(p => p.Id.Equals(result.ObjectId));
                                cx.SelectedItem.EditItem();
                                break;
                            }
                        }
                        break;
                    case ValidateResult.ObjectTypes.Project:
                        paneProjectsExplorer.IsHidden = false;
                        ribbonProjects.IsChecked = true;
                        paneProjectsExplorer.IsActive = true;
                        foreach (var va in (
                            ((paneProjectsExplorer.DataContext as MainViewModel).ProjectsCollectionViewModel.TreeViewItems)))
                        {
                            var l = va.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                (paneProjectsExplorer.DataContext as MainViewModel).ProjectsCollectionViewModel.SelectedItem = va;
                                va.SelectedItem = va.Items.First(p => p.Id.Equals(result.ObjectId));
                                va.SelectedItem.EditItem();
                                break;
                            }
                        }
                        break;
                    // Profiles are searched in each group's Profiles list and opened with
                    // EditProfile. Unlike the other collections, the collection-level SelectedItem
                    // is not set here.
                    case ValidateResult.ObjectTypes.Profile:
                        paneProfilesExplorer.IsHidden = false;
                        ribbonProfiles.IsChecked = true;
                        paneProfilesExplorer.IsActive = true;
                        foreach (var wl in (
                            ((paneProfilesExplorer.DataContext as MainViewModel).ProfilesCollectionViewModel.TreeViewItems)))
                        {
                            var l = wl.Profiles.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                wl.SelectedItem = wl.Profiles.First(p => p.Id.Equals(result.ObjectId));
                                wl.SelectedItem.EditProfile();
                                break;
                            }
                        }
                        break;
                    // Rule and Workflow results take the same path: both search the workflow
                    // collection in the rules pane.
                    case ValidateResult.ObjectTypes.Rule:
                        paneRulesExplorer.IsHidden = false;
                        ribbonRules.IsChecked = true;
                        paneRulesExplorer.IsActive = true;
                        foreach (var wl in (
                            ((paneRulesExplorer.DataContext as MainViewModel).WorkflowsCollectionViewModel.TreeViewItems)))
                        {
                            var l = wl.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                wl.SelectedItem = wl.Items.First(p => p.Id.Equals(result.ObjectId));
                                wl.SelectedItem.EditItem();
                                break;
                            }
                        }
                        break;
                    case ValidateResult.ObjectTypes.Workflow:
                        paneRulesExplorer.IsHidden = false;
                        ribbonRules.IsChecked = true;
                        paneRulesExplorer.IsActive = true;
                        foreach (var wl in (
                            ((paneRulesExplorer.DataContext as MainViewModel).WorkflowsCollectionViewModel.TreeViewItems)))
                        {
                            var l = wl.Items.FirstOrDefault(p => p.Id.Equals(result.ObjectId));
                            if (l != null)
                            {
                                wl.SelectedItem = wl.Items.First(p => p.Id.Equals(result.ObjectId));
                                wl.SelectedItem.EditItem();
                                break;
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load-on-demand expansion is handled by the shared CommonEventHandler routine.
        /// </summary>
        private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.TreeView_LoadOnDemand(sender, e);
        }

        /// <summary>
        /// Switches load-on-demand off for every prepared node and on again only for three kinds.
        /// An application node is always expandable. An accounts node is expandable only when its
        /// AccountList is not empty, so an accounts node with zero accounts shows no expander. An
        /// account-properties node is always expandable.
        /// </summary>
        private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            e.PreparedItem.IsLoadOnDemandEnabled = false;
            if (e.PreparedItem.DataContext is BaseApplicationViewModel)
            {
                e.PreparedItem.IsLoadOnDemandEnabled = true;
            }
            if (e.PreparedItem.DataContext is BaseAccountsViewModel)
            {
                if ((e.PreparedItem.DataContext as BaseAccountsViewModel).AccountList.Count > 0)
                    e.PreparedItem.IsLoadOnDemandEnabled = true;
            }
            if (e.PreparedItem.DataContext is AccountPropertiesViewModel)
            {
                e.PreparedItem.IsLoadOnDemandEnabled = true;
            }
        }

        /// <summary>
        /// The shared tree context menu opens only for rule settings, rule flow, accounts, account
        /// properties and profile-select nodes. A right-click on any other node, or on empty space
        /// where node is null, sets Handled and suppresses the menu.
        /// </summary>
        private void radContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            RadContextMenu menu = sender as RadContextMenu;
            var node = menu.GetClickedElement<RadTreeViewItem>();
            if (node != null)
            {
                if (node.DataContext is RuleSettingsViewModel ||
                    node.DataContext is RulesflowViewModel ||
                    node.DataContext is BaseAccountsViewModel ||
                    node.DataContext is AccountPropertiesViewModel ||
                    node.DataContext is BaseProfileSelectViewModel
                    )
                {
                    CommonEventHandler.TreeContextMenu_Opening(DataContext, menu.UIElement as RadTreeView, menu, e);
                    return;
                }
            }
            e.Handled = true;

        }

        /// <summary>
        /// Walks the visual tree up from the element that was clicked to the nearest
        /// RadTreeViewItem. It then selects and focuses that item, so that a right-click changes
        /// the selection before the context menu opens.
        /// </summary>
        private void xTreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement visual = e.OriginalSource as UIElement;
            UIElement parent = VisualTreeHelper.GetParent(visual) as UIElement;
            while (parent != null && !(parent is RadTreeViewItem))
            {
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            RadTreeViewItem item = parent as RadTreeViewItem;
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        /// <summary>
        /// Points the breadcrumb at whichever tree raised the event, then sets its Path to the
        /// newly selected node's full path. Path is skipped when the container is missing or its
        /// string form is "{DisconnectedItem}". The details pane is updated in every case,
        /// including a selection change that only removes items.
        /// </summary>
        private void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rtv = sender as RadTreeView;

            if (e.AddedItems.Count > 0)
            {
                if (rtv.ContainerFromItemRecursive(e.AddedItems[0]) != null)
                {
                    _rbc.ItemsSource = rtv.ItemsSource;
                    if (!rtv.ContainerFromItemRecursive(e.AddedItems[0]).ToString().Equals(@"{DisconnectedItem}"))
                    {
                        _rbc.Path = rtv.ContainerFromItemRecursive(e.AddedItems[0]).FullPath;
                    }
                }
            }
            detailsPane.DataContext = rtv.SelectedItem;
        }

        /// <summary>
        /// Saves through the ribbon command "ConfigurationSave" and then shuts the application
        /// down. ButtonNo_Click below shuts down without saving.
        /// </summary>
        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MainViewModel).ClickRibbonCommand.Execute("ConfigurationSave");
            Application.Current.Shutdown();
        }

        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ContextMenuRuleCollection_Opened(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// When a pane becomes active, its tree takes over the details pane and the breadcrumb. If
        /// nothing is selected, the first root item is selected, so the details pane never shows a
        /// null selection here. An empty tree makes GetItemAt(0) throw, and the catch ignores that.
        /// </summary>
        private void RadPane_Activated(object sender, EventArgs e)
        {
            try
            {
                if (sender == paneExplorer)
                {
                    var tv = xTreeView;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = xTreeView.Items.GetItemAt(0);
                    detailsPane.DataContext = xTreeView.SelectedItem;
                    _rbc.ItemsSource = xTreeView.ItemsSource;
                    var rtv = xTreeView.ContainerFromItemRecursive(xTreeView.SelectedItem);
                    // ContainerFromItemRecursive returns null while no container exists for the
                    // selected item, such as before it has been generated. In that case the
                    // breadcrumb keeps its previous Path.
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneProfilesExplorer)
                {
                    var tv = treeProfilesCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeProfilesCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeProfilesCollection.SelectedItem;
                    _rbc.ItemsSource = treeProfilesCollection.ItemsSource;
                    var rtv = treeProfilesCollection.ContainerFromItemRecursive(treeProfilesCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneRulesExplorer)
                {
                    var tv = treeRulesCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeRulesCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeRulesCollection.SelectedItem;
                    _rbc.ItemsSource = treeRulesCollection.ItemsSource;
                    var rtv = treeRulesCollection.ContainerFromItemRecursive(treeRulesCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneLocatorsExplorer)
                {
                    var tv = treeLocatorsCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeLocatorsCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeLocatorsCollection.SelectedItem;
                    _rbc.ItemsSource = treeLocatorsCollection.ItemsSource;
                    var rtv = treeLocatorsCollection.ContainerFromItemRecursive(treeLocatorsCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneValidationRulesExplorer)
                {
                    var tv = treeValidationRulesCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeValidationRulesCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeValidationRulesCollection.SelectedItem;
                    _rbc.ItemsSource = treeValidationRulesCollection.ItemsSource;
                    var rtv = treeValidationRulesCollection.ContainerFromItemRecursive(treeValidationRulesCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneFieldFormattersExplorer)
                {
                    var tv = treeFieldFormattersCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeFieldFormattersCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeFieldFormattersCollection.SelectedItem;
                    _rbc.ItemsSource = treeFieldFormattersCollection.ItemsSource;
                    var rtv = treeFieldFormattersCollection.ContainerFromItemRecursive(treeFieldFormattersCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneProjectsExplorer)
                {
                    var tv = treeProjectsCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeProjectsCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeProjectsCollection.SelectedItem;
                    _rbc.ItemsSource = treeProjectsCollection.ItemsSource;
                    var rtv = treeProjectsCollection.ContainerFromItemRecursive(treeProjectsCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
                if (sender == paneDatabasesExplorer)
                {
                    var tv = treeDatabasesCollection;
                    if (tv.SelectedItem == null)
                        tv.SelectedItem = treeDatabasesCollection.Items.GetItemAt(0);
                    detailsPane.DataContext = treeDatabasesCollection.SelectedItem;
                    _rbc.ItemsSource = treeDatabasesCollection.ItemsSource;
                    var rtv = treeDatabasesCollection.ContainerFromItemRecursive(treeDatabasesCollection.SelectedItem);
                    if (rtv != null) _rbc.Path = rtv.FullPath;
                }
            }
            catch (Exception)
            {
                // in case of viewmodel design time
            }
        }

        /// <summary>
        /// Keeps the tree in step with breadcrumb navigation. The tree whose ItemsSource the
        /// breadcrumb currently shows is the one updated. Selection changes only when the
        /// breadcrumb's Path differs, ignoring letter case, from the selected item's TreePath. This
        /// stops the round trip in which TreeView_SelectionChanged writes _rbc.Path and the
        /// breadcrumb reports back the same location.
        /// </summary>
        private void explorerBreadcrumb_CurrentItemChanged(object sender, RadRoutedEventArgs e)
        {
            _rbc = sender as RadBreadcrumb;

            var item = _rbc.CurrentItem as TreeViewItemViewModel;

            // If no tree is selected, TreePath cannot be compared, so a null SelectedItem leaves
            // the tree unchanged.
            if (_rbc.ItemsSource == xTreeView.ItemsSource)
            {
                if (xTreeView.SelectedItem != null &&
                    item != xTreeView.SelectedItem &&
                    !_rbc.Path.Equals((xTreeView.SelectedItem as TreeViewItemViewModel).TreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // BringPathIntoView expands and realizes the nodes along the path, so that the
                    // item can be selected even when its branch was collapsed.
                    xTreeView.BringPathIntoView(_rbc.Path);
                    xTreeView.SelectedItem = item;
                }
            }

            if (_rbc.ItemsSource == treeRulesCollection.ItemsSource)
            {
                if (treeRulesCollection.SelectedItem != null &&
                    _rbc.CurrentItem != treeRulesCollection.SelectedItem &&
                    !_rbc.Path.Equals((treeRulesCollection.SelectedItem as TreeViewItemViewModel).TreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    treeRulesCollection.BringPathIntoView(_rbc.Path);
                    treeRulesCollection.SelectedItem = item;
                }
            }

            if (_rbc.ItemsSource == treeProfilesCollection.ItemsSource)
            {
                if (treeProfilesCollection.SelectedItem != null &&
                    _rbc.CurrentItem != treeProfilesCollection.SelectedItem &&
                    !_rbc.Path.Equals((treeProfilesCollection.SelectedItem as TreeViewItemViewModel).TreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    treeProfilesCollection.BringPathIntoView(_rbc.Path);
                    treeProfilesCollection.SelectedItem = item;
                }
            }

            if (_rbc.ItemsSource == treeLocatorsCollection.ItemsSource)
            {
                if (treeLocatorsCollection.SelectedItem != null &&
                    _rbc.CurrentItem != treeLocatorsCollection.SelectedItem &&
                    !_rbc.Path.Equals((treeLocatorsCollection.SelectedItem as TreeViewItemViewModel).TreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    treeLocatorsCollection.BringPathIntoView(_rbc.Path);
                    treeLocatorsCollection.SelectedItem = item;
                }
            }
            // Only five trees are matched in this method. For the validation rules, field
            // formatters and projects trees, the handler just records _rbc.
            if (_rbc.ItemsSource == treeDatabasesCollection.ItemsSource)
            {
                if (treeDatabasesCollection.SelectedItem != null &&
                    _rbc.CurrentItem != treeDatabasesCollection.SelectedItem &&
                    !_rbc.Path.Equals((treeDatabasesCollection.SelectedItem as TreeViewItemViewModel).TreePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    treeDatabasesCollection.BringPathIntoView(_rbc.Path);
                    treeDatabasesCollection.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// First capture of the breadcrumb. It starts on the explorer tree at "Configuration", and
        /// that tree's first root item is selected, so both begin at the same node.
        /// </summary>
        private void explorerBreadcrumb_Loaded(object sender, RoutedEventArgs e)
        {
            _rbc = sender as RadBreadcrumb;
            _rbc.ItemsSource = xTreeView.ItemsSource;
            _rbc.Path = "Configuration";
            try
            {
                xTreeView.BringPathIntoView("Configuration");
                xTreeView.SelectedItem = (DataContext as MainViewModel).TreeViewItems.FirstOrDefault();

                _rbc.CurrentItem = (DataContext as MainViewModel).TreeViewItems.FirstOrDefault();
            }
            catch (Exception)
            {
                // in case of designtime
            }
        }

        /// <summary>
        /// Acts on a click in one of three recent-configuration lists, told apart by the list box's
        /// name. "RadListBoxLoad" opens the entry only if FolderPath combined with FileName exists
        /// on disk; for example, "C:\Cfg" and "a.xml" are checked as "C:\Cfg\a.xml". Otherwise it
        /// shows an error popup. The folder entries open a browse dialog at the entry's folder, for
        /// loading or for saving.
        /// </summary>
        private void RadListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as RadListBox)?.SelectedItem as RecentMRUs;
            if (item == null)
                return;
            var vm = DataContext as MainViewModel;
            switch ((sender as RadListBox).Name)
            {
                case "RadListBoxLoad":
                    if (System.IO.File.Exists(System.IO.Path.Combine(item.FolderPath, item.FileName)))
                    {
                        vm.SetSelectedMRUConfig(item);
                    }
                    else
                    {
                        MessageHandler.SendPopupError(Properties.Resources.Message_Error_LoadingConfiguration_Title, Properties.Resources.Message_Error_ConfigurationDoesNotExist);
                    }
                    break;

                case "RadListBoxLoadFolder":
                    vm.BrowseAndLoadConfig(item.FolderName);
                    break;

                case "RadListBoxSave":
                    vm.BrowseAndSaveConfig(item.FolderPath);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Closing runs in two passes. On the first pass the close is cancelled while the view
        /// model is asked to save any changes. If that returns true, the flag is set, the view
        /// model is disposed, and Close() is called again. That re-entry skips this block and falls
        /// through to the cleanup below.
        /// </summary>
        private async void Mainwindow_Closing(object sender, CancelEventArgs e)
        {
            bool savedFile = false;
            if (!_isClosingHandled)
            {
                e.Cancel = true;
                // The handler is async void. Code after this await therefore runs after the
                // Closing event has already returned, and at that point the close is cancelled.
                bool un = await (this.DataContext as MainViewModel).SaveConfigIfChanged(true);
                savedFile = un;
                if (savedFile)
                {
                    _isClosingHandled = true;
                    (this.DataContext as MainViewModel)?.Dispose();
                    try
                    {
                        // Calling Close() again raises Closing again. Any exception from that
                        // second call is swallowed.
                        Close();
                    }
                    catch (Exception)
                    {

                    }
                    return;
                }

                // When the save step returns false, the cancel flag is cleared and execution falls
                // through to the cleanup below.
                e.Cancel = false;

            }
            (this.DataContext as MainViewModel)?.Dispose();

            // Closes every other window of the application, so none is left open once the main
            // window is closing.
            foreach (Window window in Application.Current.Windows)
            {
                if (window != this)
                {
                    window.Close();
                }
            }

            // Unload the recognition engine
            AbbyyEngine.UnloadEngine();            

            // Undoes the constructor's subscription to the assembly-resolve event.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Every ribbon toggle is checked exactly when its pane is not hidden, so the toggles match
        /// the layout that was actually loaded.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ribbonProject.IsChecked = paneExplorer.IsHidden == false;
            ribbonOutput.IsChecked = paneOutput.IsHidden == false;
            ribbonValidate.IsChecked = paneValidation.IsHidden == false;
            ribbonExtraction.IsChecked = paneExtraction.IsHidden == false;
            ribbonTestDocuments.IsChecked = paneTestDocuments.IsHidden == false;
            ribbonLocators.IsChecked = paneLocatorsExplorer.IsHidden == false;
            ribbonValidationRules.IsChecked = paneValidationRulesExplorer.IsHidden == false;
            ribbonFieldFormatters.IsChecked = paneFieldFormattersExplorer.IsHidden == false;
            ribbonProjects.IsChecked = paneProjectsExplorer.IsHidden == false;
            ribbonDatabases.IsChecked = paneDatabasesExplorer.IsHidden == false;
            ribbonProfiles.IsChecked = paneProfilesExplorer.IsHidden == false;
            ribbonRules.IsChecked = paneRulesExplorer.IsHidden == false;
        }

        /// <summary>
        /// Restores the layout embedded in the assembly. The ribbon toggles are then synced again,
        /// because the new layout can show or hide panes.
        /// </summary>
        private void DefaultLayout_Click(object sender, RoutedEventArgs e)
        {
            radDocking.LoadLayout(Application.ResourceAssembly.GetManifestResourceStream("Brateria.Enterprise.Designer.Default_designer_layout.xml"));
            ribbonProject.IsChecked = paneExplorer.IsHidden == false;
            ribbonOutput.IsChecked = paneOutput.IsHidden == false;
            ribbonValidate.IsChecked = paneValidation.IsHidden == false;
            ribbonExtraction.IsChecked = paneExtraction.IsHidden == false;
            ribbonTestDocuments.IsChecked = paneTestDocuments.IsHidden == false;
            ribbonLocators.IsChecked = paneLocatorsExplorer.IsHidden == false;
            ribbonValidationRules.IsChecked = paneValidationRulesExplorer.IsHidden == false;
            ribbonFieldFormatters.IsChecked = paneFieldFormattersExplorer.IsHidden == false;
            ribbonProjects.IsChecked = paneProjectsExplorer.IsHidden == false;
            ribbonDatabases.IsChecked = paneDatabasesExplorer.IsHidden == false;
            ribbonProfiles.IsChecked = paneProfilesExplorer.IsHidden == false;
            ribbonRules.IsChecked = paneRulesExplorer.IsHidden == false;
        }

        private void ribbonProject_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so this cast throws if the toggle is ever in the null state.
            // Each handler below mirrors one ribbon toggle onto its pane's IsHidden in the same
            // way.
            paneExplorer.IsHidden = (!(bool)ribbonProject.IsChecked);
        }

        private void ribbonRules_Click(object sender, RoutedEventArgs e)
        {
            paneRulesExplorer.IsHidden = (!(bool)ribbonRules.IsChecked);
        }

        private void ribbonProfiles_Click(object sender, RoutedEventArgs e)
        {
            paneProfilesExplorer.IsHidden = (!(bool)ribbonProfiles.IsChecked);
        }

        private void ribbonLocators_Click(object sender, RoutedEventArgs e)
        {
            paneLocatorsExplorer.IsHidden = (!(bool)ribbonLocators.IsChecked);
        }

        private void ribbonValidationRules_Click(object sender, RoutedEventArgs e)
        {
            paneValidationRulesExplorer.IsHidden = (!(bool)ribbonValidationRules.IsChecked);
        }

        private void ribbonFieldFormatters_Click(object sender, RoutedEventArgs e)
        {
            paneFieldFormattersExplorer.IsHidden = (!(bool)ribbonFieldFormatters.IsChecked);
        }

        private void ribbonProjects_Click(object sender, RoutedEventArgs e)
        {
            paneProjectsExplorer.IsHidden = (!(bool)ribbonProjects.IsChecked);
        }

        private void ribbonDatabases_Click(object sender, RoutedEventArgs e)
        {
            paneDatabasesExplorer.IsHidden = (!(bool)ribbonDatabases.IsChecked);
        }

        private void ribbonValidate_Click(object sender, RoutedEventArgs e)
        {
            paneValidation.IsHidden = (!(bool)ribbonValidate.IsChecked);
        }

        private void ribbonOutput_Click(object sender, RoutedEventArgs e)
        {
            paneOutput.IsHidden = (!(bool)ribbonOutput.IsChecked);
        }

        private void ribbonExtraction_Click(object sender, RoutedEventArgs e)
        {
            paneExtraction.IsHidden = (!(bool)ribbonExtraction.IsChecked);
        }

        private void ribbonTestDocuments_Click(object sender, RoutedEventArgs e)
        {
            paneTestDocuments.IsHidden = (!(bool)ribbonTestDocuments.IsChecked);
        }

        /// <summary>
        /// When a pane is closed from the docking UI, the matching ribbon toggle is cleared, so the
        /// toggle does not stay checked for a pane that is gone. Only the first pane in e.Panes is
        /// checked, and First throws if the list is empty.
        /// </summary>
        private void radDocking_Close(object sender, StateChangeEventArgs e)
        {
            RadPane pane = e.Panes.First();
            if (pane == null)
            {
                return;
            }

            if (pane == paneExplorer) ribbonProject.IsChecked = false;
            else if (pane == paneExtraction) ribbonExtraction.IsChecked = false;
            else if (pane == paneTestDocuments) ribbonTestDocuments.IsChecked = false;
            else if (pane == paneLocatorsExplorer) ribbonLocators.IsChecked = false;
            else if (pane == paneValidationRulesExplorer) ribbonValidationRules.IsChecked = false;
            else if (pane == paneFieldFormattersExplorer) ribbonFieldFormatters.IsChecked = false;
            else if (pane == paneProjectsExplorer) ribbonProjects.IsChecked = false;
            else if (pane == paneDatabasesExplorer) ribbonDatabases.IsChecked = false;
            else if (pane == paneOutput) ribbonOutput.IsChecked = false;
            else if (pane == paneProfilesExplorer) ribbonProfiles.IsChecked = false;
            else if (pane == paneRulesExplorer) ribbonRules.IsChecked = false;
            else if (pane == paneValidation) ribbonValidate.IsChecked = false;
        }

        /// <summary>
        /// Tells the view model before the explorer selection changes, so it can act while the
        /// previous item is still selected.
        /// </summary>
        private void xTreeView_PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as MainViewModel).OnPreviewViewModelChange();
        }

        private void RadRibbonBackstageItem_Click(object sender, RoutedEventArgs e)
        {
            // Goes through Close(), so the save-on-close flow in Mainwindow_Closing still runs.
            Close();
        }

        private void RadRibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // F1 opens help through the view model's command, wherever the key is pressed within
            // the window.
            if (e.Key == Key.F1)
            {
                (DataContext as MainViewModel).ShowHelpCommand.Execute(null);
            }

        }

        /// <summary>
        /// Builds the context menu for the recent-configuration list. The clicked entry, or null
        /// when empty space was clicked, is stored as SelectedMRUConfig before ComposeContextMenu
        /// runs, so the generated items apply to that entry.
        /// </summary>
        private void ListBoxMruContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            var vm = DataContext as MainViewModel;

            var node = (sender as RadContextMenu).GetClickedElement<RadListBoxItem>();
            if (node != null)
            {
                vm.SelectedMRUConfig = node.DataContext as RecentMRUs;
            }
            else
            {
                vm.SelectedMRUConfig = null;
            }

            vm.ComposeContextMenu();
            (sender as RadContextMenu).ItemsSource = vm.ContextMenuItems;
        }

        private void RadRibbonButtonSave_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A Tab key-down is pushed through the input pipeline before the save command runs.
            // Whatever the focused element does on Tab therefore happens before the configuration
            // is saved.
            var args = new KeyEventArgs(
                Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };
            InputManager.Current.ProcessInput(args);
            (DataContext as MainViewModel).SaveConfigCommand.Execute(null);
        }
    }
}
