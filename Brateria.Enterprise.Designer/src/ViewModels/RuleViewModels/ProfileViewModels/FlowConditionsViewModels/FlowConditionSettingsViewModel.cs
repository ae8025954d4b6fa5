/*
 * Edits a flow-condition profile as a list of route view models, one for each route in
 * Settings.Routes. The CollectionChanged handler keeps Settings.Routes in the same order as
 * RouteVmList when a view model is added, and removes the route when one is removed; move and
 * replace actions throw. The context menu adds a route with a unique placeholder name or removes
 * the selected route. Route view models get the workflow found on the grandparent, which their
 * script children use to count script uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels;

public class FlowConditionSettingsViewModel : SettingsProfileViewModel
{
    #region Constructors

    public FlowConditionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
    {
        // The handler is attached only after this loop, so loading the existing routes does not
        // reorder Settings.Routes.
        RouteVmList.SuspendNotifications();
        foreach (var vm in Settings.Routes)
            RouteVmList.Add(new FlowConditionRouteViewModel(vm, Workflow, parent));
        RouteVmList.ResumeNotifications();
        // The first route is selected when there is one; with no routes nothing is selected and
        // Remove stays disabled.
        if (RouteVmList.Count > 0) SelectedRouteVm = RouteVmList[0];
        RouteVmList.CollectionChanged += DocumentTypeVmList_CollectionChanged;
    }

    #endregion

    #region Properties

    public FlowConditionSettings Settings
    {
        // SelectedProfile must be a FlowConditionSettings, otherwise the cast throws.
        get => (FlowConditionSettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged(nameof(Settings));
        }
    }

    /// <summary>
    /// Null when the grandparent is not a WorkflowViewModel.
    /// </summary>
    private Core.Settings.Workflow Workflow => ((Parent?.Parent as WorkflowViewModel)?.Workflow);

    private void DocumentTypeVmList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // Only the first new item is handled. Its route is taken out of Routes and put
                // back at the view model's index so both lists stay aligned. For example, when
                // AddRoute runs with two existing routes, the new view model sits at index 2 and
                // the route is reinserted at index 2.
                var index = RouteVmList.IndexOf((FlowConditionRouteViewModel)e.NewItems[0]);
                Settings.Routes.Remove(((FlowConditionRouteViewModel)e.NewItems[0]).Settings);
                Settings.Routes.Insert(index, ((FlowConditionRouteViewModel)e.NewItems[0]).Settings);
                break;

            case NotifyCollectionChangedAction.Remove:
                // RemoveRoute has already removed the route itself, so List.Remove finds nothing
                // here and returns false without throwing.
                Settings.Routes.Remove((e.OldItems[0] as FlowConditionRouteViewModel).Settings);
                break;

            case NotifyCollectionChangedAction.Reset:
                break;
            default:
                // Move and Replace actions end up here.
                throw new Exception("Unhandled ClassificationDocumentTypes observablecollection action: " + e.Action);
        }
    }

    #region Selected FlowCondition route

    private FlowConditionRouteViewModel _selectedRouteVm;
    private RadObservableCollection<FlowConditionRouteViewModel> _routeVmList;

    public FlowConditionRouteViewModel SelectedRouteVm
    {
        get => _selectedRouteVm;
        set
        {
            _selectedRouteVm = value;
            OnPropertyChanged(nameof(SelectedRouteVm));
        }
    }

    public RadObservableCollection<FlowConditionRouteViewModel> RouteVmList => _routeVmList ??= new RadObservableCollection<FlowConditionRouteViewModel>();
    #endregion

    #endregion

    #region Context menu

    public override void ComposeContextMenu()
    {
        // The menu is rebuilt on every call, so it is cleared first to avoid duplicate items.
        ContextMenuItems.Clear();

        ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add
            , RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        // Remove is enabled only while a route is selected, and RemoveRoute relies on that.
        ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove
          , RunContextCommand, SelectedRouteVm != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
    }


    protected override void RunContext(string param)
    {
        // Commands are matched case-insensitively; unknown commands do nothing.
        switch (param.ToUpper())
        {
            case "ADD":
                AddRoute();
                break;

            case "REMOVE":
                RemoveRoute();
                break;
        }
    }

    private void RemoveRoute()
    {
        // Removes the selected route itself, then its view model.
        Settings.Routes.Remove(SelectedRouteVm.Settings);
        RouteVmList.Remove(SelectedRouteVm);
    }

    private void AddRoute()
    {
        // The search starts one past the route count and counts up until no route has the name,
        // ignoring case. Example: with two routes named <Condition1> and <Condition3>, it tries
        // <Condition3>, finds it taken, and uses <Condition4>.
        var i = Settings.Routes.Count + 1;
        var newName = "<Condition" + i + ">";
        while (Settings.Routes.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            newName = "<Condition" + (++i) + ">";
        }
        Settings.Routes.Add(new FlowConditionRoute() { Name = newName });
        // The route is added to Routes before its view model, so the Add handler finds it and
        // moves it to the index it already has.
        RouteVmList.Add(new FlowConditionRouteViewModel(Settings.Routes.Last(), Workflow, Parent));
    }
    #endregion

    #region Dispose


    public bool IsSaveChecked { get; set; }
    protected override void Dispose(bool disposing)
    {
        // Only a disposing call runs the base cleanup.
        if (disposing)
        {
            base.Dispose(true);
        }
    }
    #endregion
}
