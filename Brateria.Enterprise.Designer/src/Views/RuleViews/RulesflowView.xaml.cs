/*
 * Code-behind for the rules-flow diagram editor, which keeps the Telerik diagram and the account's
 * rules-flow model in step. The connection-manipulation handlers decide which drags are allowed
 * and write target ids into the links' endpoints; Started runs before Completed, and a target end
 * detached in Started has its TargetId emptied so Completed can fill it from the new shape or
 * restore the old one. ItemsChanged adds activities to the model and removes them, and binds links
 * to endpoints, unless the graph source's IgnoreUpdates flag is set. The refresh button sets that
 * flag while it rebuilds. The remaining handlers cover editing, PDF export, zoom, scrolling and
 * dismissing alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.Model;

namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    public partial class RulesflowView : UserControl
    {
        public RulesflowView()
        {
            InitializeComponent();

            // DiagramConstants is set through its type, so this 0.1 minimum zoom applies to every
            // diagram, not just this one.
            DiagramConstants.MinimumZoom = 0.1d;
        }


        private void Diagram_ConnectionManipulationCompleted(object sender, ManipulationRoutedEventArgs e)
        {
            // With no shape, the end was dropped on empty canvas. Marking it handled cancels the
            // manipulation, so no dangling connection is left, and the link keeps its target: the
            // target cleared when its end was detached is set back.
            if (e.Shape == null)
            {
                if (((RadDiagramConnection) e.Connection).Content is WorkflowLink { EndPoint: not null, Target: RuleNodeBase target } link)
                    link.EndPoint.TargetId = target.Id;
                e.Handled = true;
                return;
            }

            // The node under the dragged end; for a Target end this becomes the link's new target.
            var source = ((RadDiagramShape) e.Shape).Content;
            var connection = ((RadDiagramConnection) e.Connection).Content as WorkflowLink;

            switch (e.ManipulationStatus)
            {
                case ManipulationStatus.Attaching:
                    // The connector position is copied onto the model link so the chosen side of
                    // the shape is kept with it.
                    connection.SourceConnectorPosition = e.Connection.SourceConnectorPosition;

                    if (e.ManipulationPoint.Type == ManipulationPointType.Target)
                    {
                        // An existing target is kept and only an empty one is filled. A null
                        // EndPoint skips this, and so do the start node and the link's own
                        // source, which are refused below.
                        if (connection.EndPoint?.TargetId == Guid.Empty && !(source is RuleStartNode) && connection.Source != source)
                            connection.EndPoint.TargetId = (source as RuleNodeBase).Id;
                    }

                    if (source is RuleStartNode)
                    {
                        MessageHandler.SendRulesFlowError("Start nodes cannot be attached to.");
                        e.Handled = true;
                    }

                    if (connection.Source == source)
                    {
                        MessageHandler.SendRulesFlowError("A node cannot attach to itself.");
                        e.Handled = true;
                    }

                    // A refused end stays on the link's old target, so that target is set back in
                    // the model.
                    if (e.Handled && connection.EndPoint != null && connection.Target is RuleNodeBase oldTarget)
                        connection.EndPoint.TargetId = oldTarget.Id;
                    break;

                case ManipulationStatus.Detaching:
                    break;

                // Handling Moving and Moved stops a whole connection from being dragged around;
                // only its ends can be re-attached.
                case ManipulationStatus.Moving:
                case ManipulationStatus.Moved:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Validates a drag before it begins. Marking the event handled refuses it, and each
        /// refusal sends a message explaining why.
        /// </summary>
        private void Diagram_ConnectionManipulationStarted(object sender, ManipulationRoutedEventArgs e)
        {
            if (e.Shape == null)
            {
                e.Handled = true;
                return;
            }

            var source = ((RadDiagramShape) e.Shape).Content;

            switch (e.ManipulationStatus)
            {
                case ManipulationStatus.Attaching:

                    // Shape types not listed here, and a condition or start node that passes its
                    // guard, fall through and are allowed.
                    switch (source)
                    {
                        // A condition may take a target while any endpoint is still empty, e.g.
                        // targets [A, empty] pass but [A, B] are refused by the next case.
                        case RuleConditionNode sn when sn.Activity.EndPoints.Any(p => p.TargetId == Guid.Empty):
                            break;
                        case RuleConditionNode _:
                            MessageHandler.SendRulesFlowError(
                                "A rule condition can only have 2 targets assigned");
                            e.Handled = true;
                            break;

                        case RuleCompletionNode _:
                            MessageHandler.SendRulesFlowError(
                                "A completion is a final endpoint and cannot have a target assigned");
                            e.Handled = true;
                            break;

                        case RuleProcessNode _:
                            MessageHandler.SendRulesFlowError(
                                "A process node is a final endpoint and cannot have a target assigned");
                            e.Handled = true;
                            break;

                        // A start node passes only while none of its endpoints has a target, which
                        // includes having no endpoints at all.
                        case RuleStartNode sn when !sn.Activity.EndPoints.Any(p => p.TargetId != Guid.Empty):
                            break;
                        case RuleStartNode _:
                            MessageHandler.SendRulesFlowError(
                                "A start node can only have a single target assigned");
                            e.Handled = true;
                            break;

                        case RuleIgnoreNode _:
                            MessageHandler.SendRulesFlowError(
                                "An ignore is a final endpoint and cannot have a target assigned");
                            e.Handled = true;
                            break;
                    }

                    break;

                case ManipulationStatus.Detaching:

                    // Freeing the slot here is what lets Completed fill the empty TargetId with
                    // the new shape, or put the old target back if the drop is refused.
                    if (e.ManipulationPoint.Type == ManipulationPointType.Target)
                    {
                        ((WorkflowLink)((RadDiagramConnection)e.Connection).Content).EndPoint.TargetId = Guid.Empty;
                    }

                    if (e.ManipulationPoint.Type == ManipulationPointType.Source)
                    {
                        MessageHandler.SendRulesFlowError("A connection cannot be detached from its origin");
                        e.Handled = true;
                    }

                    break;

                case ManipulationStatus.Moving:
                case ManipulationStatus.Moved:
                    e.Handled = true;
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Alerts are hidden on every diagram change, before the IgnoreUpdates check, so this also
        /// happens during a refresh.
        /// </summary>
        private void Diagram_ItemsChanged(object sender, DiagramItemsChangedEventArgs e)
        {
            if (DataContext == null)
                return;

            (DataContext as RulesflowViewModel).AlertErrorVisibility = Visibility.Collapsed;
            (DataContext as RulesflowViewModel).AlertMessageVisibility = Visibility.Collapsed;

            var vm = DataContext as RulesflowViewModel;
            var linksToRemove = new List<WorkflowLink>();

            // While the graph source is being rebuilt, the model is left alone so the rebuild's
            // add and remove events are not applied to it.
            if (vm.GraphSource.IgnoreUpdates)
                return;

            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:

                    foreach (var item in e.NewItems)
                    {
                        var link = item as WorkflowLink;
                        if (link != null)
                        {
                            // A condition link reuses the endpoint it already has; otherwise it
                            // takes the first empty one of slots 0 and 1. If both are taken, the
                            // link keeps a null EndPoint.
                            if (link.Source is RuleConditionNode source)
                            {
                                var targetId = (link.Target as RuleNodeBase).Id;

                                if (link.EndPoint != null)
                                {
                                    link.EndPoint.TargetId = targetId;
                                }
                                else if (source.Activity.EndPoints[0].TargetId == Guid.Empty)
                                {
                                    link.EndPoint = source.Activity.EndPoints[0];
                                    link.EndPoint.TargetId = targetId;

                                }
                                else if (source.Activity.EndPoints[1].TargetId == Guid.Empty)
                                {
                                    link.EndPoint = source.Activity.EndPoints[1];
                                    link.EndPoint.TargetId = targetId;
                                }
                            }

                            // When the start node has no single endpoint, one is created that
                            // already carries the target. If the existing one points elsewhere, it
                            // is retargeted. Either way the link is bound to the last endpoint in
                            // the list.
                            if (link.Source is RuleStartNode sourceNode)
                            {
                                var targetId = (link.Target as RuleNodeBase).Id;

                                if (sourceNode.Activity.SingleEndPoint == null)
                                {
                                    sourceNode.Activity.EndPoints.Add(new WorkflowEndPoint { TargetId = targetId });
                                    link.EndPoint = sourceNode.Activity.EndPoints.Last();
                                }

                                if (sourceNode.Activity.SingleEndPoint.TargetId != targetId)
                                {
                                    sourceNode.Activity.SingleEndPoint.TargetId = targetId;
                                    link.EndPoint = sourceNode.Activity.EndPoints.Last();
                                }
                            }

                            // Redraws the link so it shows the endpoint that was just bound.
                            link.RefreshView();
                        }

                        // The Contains check stops a node that is added again from putting a
                        // duplicate activity into the rules flow.
                        if (item is RuleNodeBase node && !vm.Account.Rulesflow.Activities.Contains(node.Activity))
                        {
                            vm.Account.Rulesflow.Activities.Add(node.Activity);
                        }

                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:

                    foreach (var item in e.OldItems)
                    {
                        // Only a message is sent here; the shape is not put back, and refreshing
                        // rebuilds the diagram.
                        if (item is RuleStartNode)
                        {
                            MessageHandler.SendRulesFlowError("Start nodes cannot be removed. Click refresh to undo.");
                        }
                        else
                        {
                            var link = item as WorkflowLink;

                            if (link != null)
                            {

                                // A link left without an endpoint (a condition with both
                                // slots taken) has none to free.
                                if (link.Source is RuleNodeBase node && link.EndPoint != null)
                                {
                                    node.Activity.EndPoints.First(p => p.Id == link.EndPoint.Id).TargetId =
                                        Guid.Empty;
                                }
                            }

                            if (item is RuleNodeBase item2)
                            {
                                vm.Account.Rulesflow.Activities.Remove(item2.Activity);

                                // REMOVE LINKS THAT ARE NOT CONNECTED
                                linksToRemove.AddRange(vm.GraphSource.Links.Where(p => p.Source == null || p.Target == null).Select(p => (WorkflowLink)p).ToList());
                            }
                        }
                    }

                    break;
                                    
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:                
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:                    
                    break;            
            }

            // Runs after the switch, so removals happen only after every changed item has been
            // handled.
            linksToRemove.ForEach(p => vm.GraphSource.RemoveLink(p));
        }

       
        private void RadButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as RulesflowViewModel;

            // With IgnoreUpdates set, the remove events from Clear do not delete activities or
            // free endpoints in the model before it is rebuilt.
            vm.GraphSource.IgnoreUpdates = true;
            diagram.Clear();

            vm.GraphSource.Refresh();
            vm.GraphSource.IgnoreUpdates = false;

            // Positions are worked out on the freshly rebuilt graph source, after updates are
            // enabled again.
            var control = new FlowControl(vm.GraphSource);
            control.DetermineControlPositions();
        }

        private void Diagram_ShapeDoubleClicked(object sender, ShapeRoutedEventArgs e)
        {
            var vm = DataContext as RulesflowViewModel;

            if (((RadDiagramShape)e.Shape).Content is RuleNodeBase rn)
            {
                // Opens the activity for editing, then redraws the node so the changes are shown
                // on its shape.
                vm.EditActivity(rn.Activity, rn);                
                (((RadDiagramShape)e.Shape).Content as RuleNodeBase)?.RefreshView();
            }
        }

        private void RadButtonExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = "pdf",
                Filter = "Pdf files|*.pdf|All Files (*.*)|*.*",
                FileName = "workflow.pdf"
            };

            // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false or
            // null, and both end the export.
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                return;

            // Bounds of all diagram items, enlarged by 30 so the page has a margin around the
            // drawing.
            Rect rect = diagram.CalculateEnclosingBounds(true, true);
            rect = rect.InflateRect(30);

            RadFixedDocument document = new RadFixedDocument();
            document.Pages.Add(WorkflowExportHelper.ExportDiagram(diagram, rect));

            PdfFormatProvider pdfExportProvider = new PdfFormatProvider();
            using (var stream = saveFileDialog.OpenFile())
            {
                // The single-page document is written to the chosen file, and the using block
                // closes the stream.
                pdfExportProvider.Export(document, stream);
            }
        }
        
        private void Diagram_PreviewZoom(object sender, DiagramZoomEventArgs e)
        {
            // Zoom happens only while the left Ctrl key is held; otherwise it is cancelled, and
            // the wheel scrolls through Diagram_MouseWheel instead.
            if (Keyboard.IsKeyDown(Key.LeftCtrl)==false)
            {
                e.Handled = true;
            }
        }

        private void Diagram_MouseWheel(object sender, MouseWheelEventArgs e)
        {            
            // The wheel delta is passed as the vertical scroll offset, with no horizontal
            // movement.
            diagram.Scroll(0, e.Delta);
        }

        /// <summary>
        /// Clicking an alert hides it by collapsing its visibility flag on the view model.
        /// </summary>
        private void AlertError_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as RulesflowViewModel).AlertErrorVisibility = Visibility.Collapsed;
        }

        private void AlertMessage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as RulesflowViewModel).AlertMessageVisibility= Visibility.Collapsed;
        }
    }
}
