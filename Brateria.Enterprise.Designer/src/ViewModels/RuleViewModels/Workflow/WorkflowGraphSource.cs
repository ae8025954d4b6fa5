/*
 * Turns a Workflow into diagram nodes and links, and creates nodes when the diagram deserializes
 * shapes. RefreshWorkflow rebuilds the whole graph: it creates one node per activity first and
 * then links, because each link needs both end nodes to exist. A node's class is chosen from the
 * activity type by the same switch in RefreshWorkflow and DeserializeNode, so the two must be kept
 * alike. Deserialization builds a new activity with a name unique within the workflow and default
 * settings. IgnoreUpdates is raised only while the rebuild runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Agent.Settings;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;
using Telerik.Windows.Diagrams.Core;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class WorkflowGraphSource : SerializableGraphSourceBase<NodeViewModelBase, WorkflowLink>
    {
        public WorkflowGraphSource(Core.Settings.Workflow workflow)
        {
            Workflow = workflow;
            // The graph is built at construction, so the source is populated as soon as it exists.
            RefreshWorkflow();
        }
        public Core.Settings.Workflow Workflow { get; set; }
        /// <summary>
        /// Set to true at the start of RefreshWorkflow and back to false at its end.
        /// </summary>
        public bool IgnoreUpdates;

        internal void RefreshWorkflow()
        {
            IgnoreUpdates = true;
            // Removes existing nodes and links so the rebuild does not duplicate them.
            Clear();

            foreach (ActivityContainer activity in Workflow.Activities)
            {
                // Every node class here derives from ActivityNode, which the link searches below
                // rely on.
                switch (activity.ActivityType)
                {
                    case ActivityTypes.Condition:
                        AddNode(new ConditionNode(activity, Workflow));
                        break;
                    case ActivityTypes.CompletionProcessed:
                        AddNode(new CompletionNode(activity, Workflow));
                        break;
                    case ActivityTypes.CompletionError:
                        AddNode(new CompletionErrorNode(activity, Workflow));
                        break;
                    case ActivityTypes.Import:
                        AddNode(new ImportNode(activity, Workflow));
                        break;
                    default:
                        AddNode(new ActivityNode(activity, Workflow));
                        break;
                }

            }

            // Each non-condition activity with a single end point gets at most one link; condition
            // activities are handled by the loop further down.
            foreach (var activity in Workflow.Activities.Where(p => p.ActivityType != ActivityTypes.Condition && p.SingleEndPoint != null))
            {
                ActivityNode node = null;

                // The source node is found by comparing the Activity reference; the first loop
                // created a node for every activity, so one exists.
                foreach (var trial in Items)
                {
                    var trialNode = trial as ActivityNode;

                    if (trialNode != null && trialNode.Activity == activity)
                    {
                        node = trialNode;
                        break;
                    }
                }

                // Targets are matched by node Id against the end point's TargetId; the first match
                // wins, and no link is added when none matches.
                foreach (var obj in Items)
                {
                    var targetNode = obj as WorkflowNodeBase;

                    if (targetNode != null && targetNode.Id == activity.SingleEndPoint.TargetId)
                    {
                        AddLink(new WorkflowLink(node, targetNode)
                        {
                            EndPoint = activity.SingleEndPoint
                        });
                        break;
                    }
                }
            }

            // Selected by settings type rather than by ActivityType; each end point of such an
            // activity becomes its own link.
            foreach (ActivityContainer activity in Workflow.Activities.Where(p => p.ActivitySettings is FlowConditionSettings))
            {
                ConditionNode node = null;

                foreach (var trial in Items)
                {
                    var trialNode = trial as ConditionNode;

                    if (trialNode != null && trialNode.Activity == activity)
                    {
                        node = trialNode;
                        break;
                    }
                }

                foreach (var endpoint in activity.EndPoints)
                {
                    foreach (var obj in Items)
                    {
                        var targetNode = obj as WorkflowNodeBase;

                        if (targetNode != null && targetNode.Id == endpoint.TargetId)
                        {
                            // The link carries its end point so that its Description can show that
                            // end point's text.
                            AddLink(new WorkflowLink(node, targetNode)
                            {
                                EndPoint = endpoint
                            });
                            break;
                        }
                    }
                }
            }

            IgnoreUpdates = false;
        }

        public override void SerializeNode(NodeViewModelBase node, SerializationInfo info)
        {
            base.SerializeNode(node, info);

            // Adds the node content as a string under "Content", alongside the base class fields.
            if (node.Content != null)
            {
                info["Content"] = node.Content.ToString();
            }
        }

        public override NodeViewModelBase DeserializeNode(IShape shape, SerializationInfo info)
        {
            // Only the activity type is read back from the serialized data; the activity itself is
            // created new.
            var activityType = (ActivityTypes)Enum.Parse(typeof(ActivityTypes), info["ActivityType"].ToString());

            var activity = new ActivityContainer { Name = activityType.ToString(), ActivityType = activityType };
            var c = 1;
            var name = activity.Name;
            // Case-insensitive suffixing: with "Condition" and "condition_1" taken, it tries
            // "Condition_1" and then settles on "Condition_2".
            while (Workflow.Activities.Any(p => p.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
            {
                name = activity.Name + "_" + c++;
            }
            activity.Name = name;

            NodeViewModelBase result;

            switch (activity.ActivityType)
            {
                case ActivityTypes.Condition:
                    result = new ConditionNode(activity, Workflow);
                    break;
                case ActivityTypes.CompletionProcessed:
                    result = new CompletionNode(activity, Workflow);
                    break;
                case ActivityTypes.CompletionError:
                    result = new CompletionErrorNode(activity, Workflow);
                    break;
                case ActivityTypes.Import:
                    result = new ImportNode(activity, Workflow);
                    break;
                default:
                    result = new ActivityNode(activity, Workflow);
                    break;
            }

            // The new activity starts with the default settings id for its type.
            activity.ActivitySettingsId = Brateria.Enterprise.Core.Settings.ProfilesCollection.GetDefaultSettingsId(activity.ActivityType);


            if (info["Content"] != null)
            {
                result.Content = info["Content"].ToString();
            }

            // Registering the node under its serialized id lets links deserialized later find it
            // in CachedNodes.
            if (info[this.NodeUniqueIdKey] != null)
            {
                string uniqueId = info[this.NodeUniqueIdKey].ToString();
                this.CachedNodes[uniqueId] = result;
            }

            return result;
        }

        /// <summary>
        /// Uses the node object's hash code as its id, or an empty string for null.
        /// </summary>
        public override string GetNodeUniqueId(NodeViewModelBase node)
        {
            if (node != null)
            {
                return node.GetHashCode().ToString();
            }

            return string.Empty;
        }

        public override object CreateNode(IShape shape)
        {
            // Copies the shape's content onto the node the base class creates, when the shape has
            // any.
            var result = base.CreateNode(shape);

            if (shape.Content != null) 
            {
                (result as NodeViewModelBase).Content = shape.Content;
            } 

            return result;
        }
    }
}
