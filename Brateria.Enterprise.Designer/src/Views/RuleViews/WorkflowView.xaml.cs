/*
 * Keeps a workflow model in step with a Telerik diagram that the user draws on, and adds the
 * view's own commands. The connection-manipulation handlers check whether a drag may start or end
 * on a node. They also clear the target of the endpoint behind a link when its end is detached,
 * and set it again when the end is dropped. The ItemsChanged handler adds and removes activities
 * and endpoints in the WorkflowViewModel as shapes and links appear or disappear, unless
 * GraphSource.IgnoreUpdates is set. Refresh raises that flag while the diagram is rebuilt, then
 * lays it out as a tree. Every handler reads the WorkflowViewModel through DataContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.Model;

namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    /// <summary>
    /// Interaction logic for WorkflowView.xaml
    /// </summary>
    public partial class WorkflowView : UserControl
    {
        public WorkflowView()
        {
            InitializeComponent();
            // Sets the lowest zoom factor to 0.1, so the user can zoom out to one tenth of full
            // size.
            DiagramConstants.MinimumZoom = 0.1;

            // Each new view adds its handler to the shared default serialization service, so the
            // handler runs for every diagram item that service serializes.
            SerializationService.Default.ItemSerializing += Default_ItemSerializing;
        }

        /// <summary>
        /// Acts only on shapes whose DataContext is a GalleryItem. It writes the item's header and
        /// activity type into the serialized data and clears the stored background. Every other
        /// item is serialized unchanged.
        /// </summary>
        private void Default_ItemSerializing(object sender, SerializationEventArgs<IDiagramItem> e)
        {
            var shape = e.Entity as RadDiagramShape;
            if (shape != null)
            {
                if (shape.DataContext is GalleryItem item)
                {
                    e.SerializationInfo["DataContent"] = item.Header;
                    e.SerializationInfo["ActivityType"] = item.ActivityType;
                    e.SerializationInfo["Background"] = null; // Ha, get rid of that color no-one wants...
                }
            }
        }

        #region Drawing Events
        private void Diagram_ConnectionManipulationCompleted(object sender, Telerik.Windows.Controls.Diagrams.ManipulationRoutedEventArgs e)
        {
            // A connection end released over empty canvas has no shape. Marking it handled cancels
            // the manipulation, so no dangling link is kept, and the target cleared when its end
            // was detached is set back.
            if (e.Shape == null)
            {
                if (e.Connection.Content is WorkflowLink { EndPoint: not null, Target: WorkflowNodeBase target } link)
                    link.EndPoint.TargetId = target.Id;
                e.Handled = true;
                return;
            }


            // From here on the connection end is over a shape, and source is the node model that
            // shape shows.
            var shape = e.Shape as RadDiagramShape;
            var source = ((ContentControl)shape).Content;
            switch (e.ManipulationStatus)
            {
                // Copies the connector the diagram chose on the source side into the link model,
                // so the model keeps the same connector position as the view.
                case ManipulationStatus.Attaching:
                    (e.Connection.Content as WorkflowLink).SourceConnectorPosition = e.Connection.SourceConnectorPosition;

                    // Error activities and import nodes are refused as link targets. The check
                    // runs before any target id is written, so a refused drop never changes the
                    // endpoint.
                    if (source is ActivityNode nodeEnd)
                    {
                        if (nodeEnd.IsError || nodeEnd is ImportNode)
                        {
                            MessageHandler.SendProcessFlowError("Import, error completion or error activities cannot be attached to.");
                            e.Handled = true;
                            // A refused end stays on the link's old target, so that target is set back in the model.
                            if (e.Connection.Content is WorkflowLink { EndPoint: not null, Target: WorkflowNodeBase oldTarget } refused)
                                refused.EndPoint.TargetId = oldTarget.Id;
                            return;
                        }
                    }

                    // When the target end is dropped, its endpoint still holds Guid.Empty from the
                    // Detaching step in Diagram_ConnectionManipulationStarted. Only then is it
                    // pointed at the new node, and only if that node is not the link's own source.
                    if (e.ManipulationPoint.Type == ManipulationPointType.Target)
                    {
                        if (((WorkflowLink)e.Connection.Content).EndPoint?.TargetId == Guid.Empty && ((WorkflowLink)e.Connection.Content).Source != source)
                        {
                            ((WorkflowLink) e.Connection.Content).EndPoint.TargetId = (source as WorkflowNodeBase).Id;
                        }
                    }

                    // This self-link check runs after the assignment above, and that assignment
                    // already skips a node equal to the source, so a self-link never receives the
                    // node's id before it is refused.
                    if (((WorkflowLink)e.Connection.Content).Source == source)
                    {
                        MessageHandler.SendProcessFlowError("A node cannot attach to itself.");
                        e.Handled = true;
                        // A refused end stays on the link's old target, so that target is set back in the model.
                        if (e.Connection.Content is WorkflowLink { EndPoint: not null, Target: WorkflowNodeBase oldTarget } refused)
                            refused.EndPoint.TargetId = oldTarget.Id;
                        return;
                    }

                    break;
                case ManipulationStatus.Detaching:
                    break;
                // Moving and Moved are marked handled here, as in the Started handler, so the
                // diagram does not carry them out as free drags of the connection.
                case ManipulationStatus.Moving:
                    e.Handled = true;
                    break;
                case ManipulationStatus.Moved:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Checks a connection drag before it starts, and sends a process-flow message that
        /// explains any refusal.
        /// </summary>
        private void Diagram_ConnectionManipulationStarted(object sender, Telerik.Windows.Controls.Diagrams.ManipulationRoutedEventArgs e)
        {
            // A drag that starts away from any shape is cancelled at once.
            if (e.Shape == null)
            {
                e.Handled = true;
                return;
            }

            var shape = e.Shape as RadDiagramShape;
            var source = ((ContentControl)shape).Content;

            switch (e.ManipulationStatus)
            {
                case ManipulationStatus.Attaching:
                {
                    // A condition node can start a link only while some route has no endpoint. The
                    // first such route is named to the user. For example, with routes A and B
                    // where A already has an endpoint, the message names B.
                    if (source is ConditionNode conditionNode)
                    {
                        var routeIds = conditionNode.Settings.Routes.Select(p => p.Id);
                        string name = "";
                        foreach (var id in routeIds)
                        {
                            if (conditionNode.Activity.RouteEndPoint(id) == null)
                            {
                                name = conditionNode.Settings.Routes.FirstOrDefault(p => p.Id == id)
                                    .Name;
                                break;
                            }
                        }

                        // The name stays empty when every route already has an endpoint, and then
                        // the drag is refused.
                        if (string.IsNullOrEmpty(name))
                        {
                            MessageHandler.SendProcessFlowError("All condition routes already have a target assigned");
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            MessageHandler.SendProcessFlowMessage($"Selecting condition '{name}' target...");
                        }

                    }
                    else
                    {
                        // Completion nodes and activities with completion settings are final
                        // steps, so no outgoing link may start from them.
                        if (source is CompletionNode)
                        {   
                            MessageHandler.SendProcessFlowError("A completion is a final endpoint and cannot have a target assigned");
                            e.Handled = true;
                            return;
                        }

                        var currentNode = source as ActivityNode;
                        if (currentNode != null)
                        {
                            if (currentNode.Activity.ActivitySettings is CompletionSettings)
                            {
                                MessageHandler.SendProcessFlowError(
                                    "An completion node cannot have any endpoints");
                                e.Handled = true;
                                return;
                            }

                            if (currentNode.IsError)
                            {
                                MessageHandler.SendProcessFlowError("An error activity cannot have any endpoints");
                                e.Handled = true;
                            }

                            // Plain activities own at most one endpoint. A second outgoing link is
                            // refused while SingleEndPoint is set.
                            if (currentNode.Activity.SingleEndPoint != null)
                            {
                                MessageHandler.SendProcessFlowError("An activity can only contain a single endpoint");
                                e.Handled = true;
                                return;
                            }
                        }
                    }
                }
                    break;
                // Lifting the target end clears the endpoint's TargetId to Guid.Empty. The
                // Completed handler then sets it to the node the end is dropped on, or puts back
                // the old target if the drop is refused or lands on empty canvas.
                case ManipulationStatus.Detaching:
                    if (e.ManipulationPoint.Type == ManipulationPointType.Target)
                    {
                        ((WorkflowLink) e.Connection.Content).EndPoint.TargetId = Guid.Empty;
                    }

                    // The source end is fixed, because the endpoint belongs to the source
                    // activity's EndPoints list.
                    if (e.ManipulationPoint.Type == ManipulationPointType.Source)
                    {
                        MessageHandler.SendProcessFlowError("A connection cannot be detached from its origin");
                        e.Handled = true;
                        return;
                    }

                    break;
                case ManipulationStatus.Moving:
                    e.Handled = true;
                    break;
                case ManipulationStatus.Moved:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Brings the workflow model into line with shapes and links added to or removed from the
        /// diagram.
        /// </summary>
        private void Diagram_ItemsChanged(object sender, DiagramItemsChangedEventArgs e)
        {
            // Null diagram happen when control is not visible etc.
            if (DataContext == null)
            {
                return;
            }

            var parent = DataContext as WorkflowViewModel;
            List<WorkflowLink> remove = new List<WorkflowLink>();

            // Refresh raises IgnoreUpdates while it clears and rebuilds the diagram, so those bulk
            // changes do not add or remove activities and endpoints a second time.
            if (parent.GraphSource.IgnoreUpdates) return;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (object i in e.NewItems)
                    {
                        if (i is WorkflowLink link)
                        {
                            // A link from a condition node that already carries an endpoint is
                            // only retargeted. Otherwise the first route without an endpoint gets
                            // a new one, described by its display name or, failing that, its name.
                            // If every route is taken, the link is left without an endpoint.
                            if (link.Source is ConditionNode condition)
                            {
                                var targetId = (link.Target as WorkflowNodeBase).Id;
                                if (link.EndPoint != null)
                                {
                                    // Assign existing node
                                    link.EndPoint.TargetId = targetId;
                                }
                                else
                                {
                                    // For example, with routes Yes and No where Yes already has an
                                    // endpoint, a new link creates an endpoint with RouteId No and
                                    // the new target, and the link takes that endpoint.
                                    var routeIds = (condition.Activity.ActivitySettings as FlowConditionSettings).Routes.Select(p => p.Id);
                                    foreach (var id in routeIds)
                                    {
                                        if (condition.Activity.RouteEndPoint(id) == null)
                                        {
                                            // Create new endpoint
                                            var route = (condition.Activity.ActivitySettings as FlowConditionSettings).Routes.Single(p => p.Id == id);
                                            condition.Activity.EndPoints.Add(new WorkflowEndPoint
                                            {
                                                TargetId = targetId,
                                                RouteId = id,
                                                Description = !string.IsNullOrWhiteSpace(route.DisplayName) ? route.DisplayName : route.Name
                                            });

                                            // Assign it to the link
                                            link.EndPoint = condition.Activity.EndPoints.Last();
                                            break;
                                        }
                                    }
                                }

                                link.RefreshView();
                            }
                            else if (link.Source is ActivityNode activityNode)
                            {
                                // A plain activity gets a new single endpoint the first time it is
                                // linked, and the new link is tied to it. If the endpoint already
                                // exists, only its TargetId is moved to the new target.
                                var targetId = (link.Target as WorkflowNodeBase).Id;

                                if (activityNode.Activity.SingleEndPoint == null)
                                {
                                    activityNode.Activity.EndPoints.Add(new WorkflowEndPoint { TargetId = targetId});
                                    link.EndPoint = activityNode.Activity.EndPoints.Last();
                                }


                                // Change endpoint target
                                if (activityNode.Activity.SingleEndPoint.TargetId != targetId)
                                {
                                    activityNode.Activity.SingleEndPoint.TargetId = targetId;
                                }
                            }
                        }

                        // Only handle newly dropped, and deserialized items, not connection-attachments etc.
                        if (i is ActivityNode newActivity)
                        {
                            if (!parent.Workflow.Activities.Contains(newActivity.Activity))
                            {
                                parent.Workflow.Activities.Add(newActivity.Activity);
                            }
                        }
                    }

                    break;
                // A removed link takes its endpoint out of the source activity, matched by
                // endpoint Id.
                case NotifyCollectionChangedAction.Remove:
                    foreach (object i in e.OldItems)
                    {
                        if (i is WorkflowLink link)
                        {
                            if (link.Source is ActivityNode activityNode)
                            {
                                activityNode.Activity.EndPoints.RemoveAll(p => p.Id == link.EndPoint.Id);
                            }
                        }

                        // A removed node takes its activity out of the workflow. Links that are
                        // left with no source or no target are collected here and removed after
                        // the loop.
                        if (i is ActivityNode oldActivity)
                        {
                            parent.Workflow.Activities.Remove(oldActivity.Activity);
                            var removals = parent.GraphSource.Links.Where(p => p.Source == null || p.Target == null)
                                .Select(p => (WorkflowLink)p).ToList();
                            remove.AddRange(removals.ToList());
                        }
                    }

                    // The collected links are removed only after the loop over OldItems has
                    // finished.
                    remove.ForEach(p => parent.GraphSource.RemoveLink(p));
                    break;
                default:
                    remove.ForEach(p => parent.GraphSource.RemoveLink(p));
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the diagram from the workflow model, then runs an automatic tree layout.
        /// </summary>
        private void RadButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            var parent = DataContext as WorkflowViewModel;

            // Deactivate Updates before refresh
            parent.GraphSource.IgnoreUpdates = true;
            // Clearing and rebuilding run with IgnoreUpdates raised. If the flag were not set,
            // Diagram_ItemsChanged would remove every activity as its shape is cleared.
            this.diagram.Clear();

            (DataContext as WorkflowViewModel).GraphSource.RefreshWorkflow();

            parent.GraphSource.IgnoreUpdates = false;
            int extraHeight = 0;
            // The design detail of the first activity sets spacing for the whole flow. A workflow
            // with no activities uses the default spacing.
            switch ((parent.Workflow.Activities.FirstOrDefault() as ActivityContainerBase)?.DesignDetail)
            {
                case ActivityContainerBase.DesignDetails.Basic:
                    extraHeight = 0;
                    break;
                case ActivityContainerBase.DesignDetails.Extended:
                    extraHeight = 40;
                    break;
                case ActivityContainerBase.DesignDetails.Advanced:
                    extraHeight = 70;
                    break;
                default:
                    extraHeight = 0;
                    break;
            }

          
            // The layout runs to the right for horizontal flows and downwards otherwise. The gap
            // between levels is 30 plus the extra height, for example 30 + 40 = 70 for Extended
            // design detail and 100 for Advanced.
            var settings = new TreeLayoutSettings()
            {
                TreeLayoutType = parent.IsFlowHorizontal ? TreeLayoutType.TreeRight : TreeLayoutType.TreeDown,
                UnderneathVerticalSeparation = 30,
                VerticalDistance = 30+extraHeight,
                UnderneathHorizontalOffset = 30,
                UnderneathVerticalTopOffset = 30
            };

            // The layout runs asynchronously, so the shapes may still be moving when this handler
            // returns.
            this.diagram.LayoutAsync(LayoutType.Tree, settings);
        }

        /// <summary>
        /// Double-clicking an activity shape opens the view model's editor for that activity and
        /// then redraws the node.
        /// </summary>
        private void Diagram_ShapeDoubleClicked(object sender, ShapeRoutedEventArgs e)
        {
            var parent = DataContext as WorkflowViewModel;
            var nodeViewModel = e.Shape.Content as ActivityNode;

            if (nodeViewModel != null)
            {
                parent.EditActivity(nodeViewModel.Activity, nodeViewModel);

                // Refresh node view after with node reference instead (as this is a double-click creation)
                (e.Shape.Content as ActivityNode).RefreshView();

                // Editing a condition can rename or delete routes. Each outgoing link is matched
                // to a route through its endpoint's RouteId. A matched link takes the route's
                // DisplayName as its description. A link whose route no longer exists is collected
                // as a leftover.
                var flowCondition = nodeViewModel.Activity.ActivitySettings as FlowConditionSettings;
                if (flowCondition != null)
                {
                    List<IConnection> leftovers = new List<IConnection>();
                    // Hook the old links to the active endpoints
                    foreach (var link in e.Shape.OutgoingLinks)
                    {
                        var route =
                            flowCondition.Routes.FirstOrDefault(p => p.Id == (link.Content as WorkflowLink).EndPoint.RouteId);
                        if (route == null)
                        {
                            leftovers.Add(link);
                        }
                        else
                        {
                            (link.Content as WorkflowLink).EndPoint.Description = route.DisplayName;
                        }

                        (link.Content as WorkflowLink).RefreshView();
                    }

                    // Remove all links with deleted route-endpoints
                    leftovers.ForEach(p => parent.GraphSource.RemoveLink(p.Content as WorkflowLink));
                }
            }
        }

        /// <summary>
        /// Exports the whole diagram to a single PDF page at a path the user chooses. Nothing
        /// happens if the dialog is cancelled.
        /// </summary>
        private void RadButtonExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var sf = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = "pdf",
                Filter = "Pdf files|*.pdf|All Files (*.*)|*.*",
                FileName = "workflow.pdf",
            };

            if (sf.ShowDialog() == true)
            {
                var diagramBounds = diagram.CalculateEnclosingBounds();
                // Adds a 30-unit margin around the bounds that enclose all items, so shapes at the
                // edge are not clipped on the page.
                diagramBounds = diagramBounds.InflateRect(30);
                var doc = new RadFixedDocument();
                doc.Pages.Add(WorkflowExportHelper.ExportDiagram(diagram,diagramBounds));

                PdfFormatProvider formatProvider = new PdfFormatProvider();
                // The stream from the dialog is disposed once the export has been written.
                using (Stream output = sf.OpenFile())
                {
                    formatProvider.Export(doc, output);
                }
            }
        }

        /// <summary>
        /// Zooming with the mouse happens only while Left Ctrl is held. Without it the zoom event
        /// is marked handled, and the wheel scrolls instead.
        /// </summary>
        private void Diagram_PreviewZoom(object sender, DiagramZoomEventArgs e)
        {
            if (!Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                e.Handled = true;
            }
        }

        private void Diagram_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolls the diagram vertically by the wheel delta.
            this.diagram.Scroll(0,e.Delta);
        }


        #endregion

        private void diagram_PreviewDrop(object sender, DragEventArgs e)
        {
           
        }

        private void diagram_Drop(object sender, DragEventArgs e)
        {
            
        }

        private void RadDiagramToolbox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Clicking the error alert hides it.
        /// </summary>
        private void AlertError_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as WorkflowViewModel).AlertErrorVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clicking the message alert hides it.
        /// </summary>
        private void AlertMessage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as WorkflowViewModel).AlertMessageVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Before the tag context menu opens, the TextBox text is written to the view-model
        /// property it is bound to, found by reflection from the binding path. That path must name
        /// a property directly on the view model's type.
        /// </summary>
        private void TextBoxTags_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Register caret place
            var expression =
                ((FrameworkElement)sender).GetBindingExpression(TextBox.TextProperty);
            var type = DataContext.GetType();
            var propertyInfo = type.GetProperty(expression.ParentBinding.Path.Path);

            propertyInfo.SetValue(DataContext, (sender as TextBox).Text);
            (DataContext as WorkflowViewModel).LastPropertyInfo = propertyInfo;
            (DataContext as WorkflowViewModel).LastCaretIndex = (sender as TextBox).CaretIndex;
            (DataContext as WorkflowViewModel).ComposeContextMenuTags();
        }

        /// <summary>
        /// Changing flow orientation reruns Refresh, which does not read its arguments, so the tree
        /// layout uses the new direction.
        /// </summary>
        private void flowHorizontal_Click(object sender, RoutedEventArgs e)
        {
            RadButtonRefresh_Click(null,null);
        }
    }
}
