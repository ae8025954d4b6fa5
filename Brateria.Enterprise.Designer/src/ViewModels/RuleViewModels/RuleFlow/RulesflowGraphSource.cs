/*
 * Turns a Rulesflow into diagram nodes and links. The constructor stores the flow and calls
 * Refresh, which first creates one node view model per activity container, chosen by activity
 * type. It then links nodes by matching endpoint target ids against the nodes already in Items.
 * IgnoreUpdates is set true at the start of that rebuild and false at its end. Serialization
 * stores node content as text, and node creation copies shape content onto the new view model.
 */
using System;
using System.Linq;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;
using Telerik.Windows.Diagrams.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RulesflowGraphSource : SerializableGraphSourceBase<NodeViewModelBase, WorkflowLink>
    {
        public bool IgnoreUpdates;
        
        public RulesflowGraphSource(Rulesflow flow)
        {
            Rulesflow = flow;
            // Refresh reads Rulesflow.Activities, so the flow must be assigned first.
            Refresh();
        }

        public Rulesflow Rulesflow { get; set; }

        internal void Refresh()
        {
            IgnoreUpdates = true;
            foreach (ActivityContainer container in Rulesflow.Activities)
            {

                // Both completion types map to RuleCompletionNode. Any other type throws, stopping
                // Refresh with the nodes added so far left in Items.
                switch (container.ActivityType)
                {
                    case ActivityTypes.RuleCondition:
                        AddNode(new RuleConditionNode(container, Rulesflow));
                        break;

                    case ActivityTypes.Workflow:
                        AddNode(new RuleProcessNode(container, Rulesflow));
                        break;

                    case ActivityTypes.Import:
                        AddNode(new RuleStartNode(container, Rulesflow));
                        break;

                    case ActivityTypes.CompletionProcessed:
                        AddNode(new RuleCompletionNode(container, Rulesflow));
                        break;

                    case ActivityTypes.CompletionError:
                        AddNode(new RuleCompletionNode(container, Rulesflow));
                        break;
                    case ActivityTypes.Ignore:
                        AddNode(new RuleIgnoreNode(container, Rulesflow));
                        break;
                    default:
                        throw new Exception("Unhandled activitytype: " + container.ActivityType);
                }
            }

            //Activityjoins
            var input =
               Rulesflow.Activities.First().SingleEndPoint;
            // First() throws on a flow with no activities, so Refresh needs at least one. Only the
            // first activity's single endpoint is used for the input link.
            if (input != null)
            {
                RuleNodeBase inputNode = null;
               
                // inputNode holds the last RuleStartNode met so far in Items. If the target node
                // comes before any start node, the link is built with a null source.
                foreach (var item in Items)
                {
                    var startnode = item as RuleStartNode;
                    if (startnode != null)
                    {
                        inputNode = startnode;
                       
                    }
                    var node = item as RuleNodeBase;
                    {
                        // The break keeps this to one input link, made for the first node whose Id
                        // equals the endpoint's TargetId.
                        if (node != null && node.Id == input.TargetId)
                        {
                            var link = new WorkflowLink(inputNode, node)
                            {
                                EndPoint = input
                            };
                            AddLink(link);
                            break;
                        }
                    }
                }
            }
            //node joins
            foreach (ActivityContainer condition in Rulesflow.Activities.Where(p => p.ActivitySettings is RuleSettings))
            {
                // The source is found by reference equality between the node's Activity and this
                // container. If no node wraps it, the source stays null.
                RuleConditionNode outputNodesourceNode = null;
                foreach (var item in Items)
                {
                    var node = item as RuleConditionNode;
                    if (node != null && node.Activity == condition)
                    {
                        outputNodesourceNode = node;
                        break;
                    }
                }
                // Each endpoint links to the first node with a matching Id. An endpoint whose
                // TargetId matches no node adds no link.
                foreach (var output in condition.EndPoints)
                {
                    foreach (var item in Items)
                    {
                        var node = item as RuleNodeBase;
                        if (node != null && node.Id == output.TargetId)
                        {
                            var link = new WorkflowLink(outputNodesourceNode, node)
                            {
                                EndPoint = output
                            };
                            AddLink(link);
                            break;
                        }
                    }
                }
            }
            // This is reached only when every activity type was handled; a thrown exception leaves
            // the flag true.
            IgnoreUpdates = false;
        }


        public override void SerializeNode(NodeViewModelBase node, SerializationInfo info)
        {
            base.SerializeNode(node, info);
            if (node.Content != null)
            {
                // Only the ToString text of Content is kept, under the key "Content", and the
                // entry is skipped when Content is null.
                info["Content"] = node.Content.ToString();
            }
        }

        public override string GetNodeUniqueId(NodeViewModelBase node)
        {
            // The id is the node's hash code as decimal text, for example "42" for a hash of 42. A
            // null node gives an empty string.
            return node?.GetHashCode().ToString() ?? string.Empty;
        }

        public override object CreateNode(IShape shape)
        {
            var result = base.CreateNode(shape);

            // Shape content replaces the new node's content only when the shape has some;
            // otherwise the base result is returned unchanged.
            if (shape.Content != null)
            {
                (result as NodeViewModelBase).Content = shape.Content;
            }

            return result;
        }
    }
}
