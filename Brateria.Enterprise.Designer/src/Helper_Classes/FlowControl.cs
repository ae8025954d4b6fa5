/*
 * Lays out the nodes of a rule-flow or workflow diagram on a grid, then turns the grid cells into
 * pixel positions. Step1 resets every node to (0,0). It then walks the graph from the start node
 * along outgoing endpoints, records each reached node once in _sortedFlow and fills in each
 * entry's parents. Step2 goes through _sortedFlow in that order and gives each node a column and
 * row relative to its first parent, using _listMaxX to push new branches below rows already in
 * use. Step3 scales the cells to fixed spacing. The order matters: Step2 treats (0,0) as "not yet
 * placed" and Step3 assumes grid units.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow;
using RuleNodeBase = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow.RuleNodeBase;
using WorkflowLink = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow.WorkflowLink;
using WorkflowGraphSource = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow.WorkflowGraphSource;
using RulesflowGraphSource = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow.RulesflowGraphSource;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class FlowControl
    {
        /// <summary>
        /// Both constructors only store the graph source. Every loop below casts each item to
        /// RuleNodeBase, so an item of any other type throws InvalidCastException.
        /// </summary>
        public FlowControl(RulesflowGraphSource graphSources)
        {
            GraphSource = graphSources;
        }
        
        public FlowControl(WorkflowGraphSource graphSources)
        {
            GraphSource = graphSources;
        }

        /// <summary>
        /// Both graph-source types are assigned to this one base-typed property, so the layout code
        /// uses only the Items collection they share.
        /// </summary>
        private
        Telerik.Windows.Controls.Diagrams.Extensions.ViewModels.SerializableGraphSourceBase
            <Telerik.Windows.Controls.Diagrams.Extensions.ViewModels.NodeViewModelBase, WorkflowLink> GraphSource { get; set; }

        /// <summary>
        /// Indexed by grid column; each value is a row already used at or to the right of that
        /// column. Step2 creates it with 49 entries (indices 0 to 48), so SetCurrentMaxY with a
        /// column of 49 or more throws ArgumentOutOfRangeException.
        /// </summary>
        private List<int> _listMaxX;

        /// <summary>
        /// Holds the nodes in the order Step1 reaches them. Step2 places nodes in exactly this
        /// order, so a parent normally gets its position before its children.
        /// </summary>
        private readonly List<FlowControlObject> _sortedFlow = new List<FlowControlObject>();

        /// <summary>
        /// Returns the combined result of the three layout steps.
        /// </summary>
        public bool DetermineControlPositions()
        {
            return DetermineFlowOfControls();
        }

        /// <summary>
        /// Each later step runs only if the earlier ones returned true.
        /// </summary>
        private bool DetermineFlowOfControls()
        {
            var retVal = Step1();

            if (retVal)
            {
                retVal = Step2();
            }

            if (retVal)
            {
                retVal = Step3();
            }

            return retVal;
        }

        /// <summary>
        /// Performs a depth-first walk. It follows a node's first endpoint at once and defers a
        /// condition node's second endpoint on searchStack. A chain ends at a completion, ignore or
        /// process node, at a node already recorded, or at a target id that no item has. It then
        /// resumes with the newest deferred branch, and when none are left, with the first item not
        /// yet recorded, so unconnected nodes are also listed. If Items holds no RuleStartNode, the
        /// loop never runs and _sortedFlow stays empty.
        /// </summary>
        private bool Step1()
        {
            var retVal = true;

            // Search start point
            RuleNodeBase tmpControl = null;

            var searchStack = new Stack<Guid>();
            var returnStack = new Stack<Guid>();

            foreach (RuleNodeBase node in GraphSource.Items)
            {
                // With several start nodes, the last one in Items becomes the root of the walk.
                if (node is RuleStartNode)
                {
                    tmpControl = node;
                }

                // Step2 treats (0,0) as "unplaced", so every node must start there.
                node.Position = new Point(0, 0);
            }

            while (tmpControl != null)
            {
                var tmpObj = new FlowControlObject(tmpControl.Id);

                var insert = false;
                // This duplicate check ends the walk at a node reached a second time, so cycles
                // and merging branches stop instead of looping.
                foreach (var flowObj in _sortedFlow)
                {
                    if (flowObj.CurrentGuid == tmpObj.CurrentGuid)
                    {
                        insert = true;
                        break;
                    }
                }

                if (!insert)
                {
                    // Example: a condition C with endpoints to A and B. A is followed now and B is
                    // pushed; once A's chain ends, B is popped and walked.
                    if (tmpControl is RuleConditionNode conNode)
                    {
                        _sortedFlow.Add(tmpObj);
                        if (conNode.Activity.EndPoints.Count > 0)
                        {
                            tmpObj.Children.Add(conNode.Activity.EndPoints[0].TargetId);

                            tmpControl = GetControl(conNode.Activity.EndPoints[0].TargetId);

                            if (conNode.Activity.EndPoints.Count > 1)
                            {
                                tmpObj.Children.Add(conNode.Activity.EndPoints[1].TargetId);
                                searchStack.Push(conNode.Activity.EndPoints[1].TargetId);
                            }
                        }
                    }
                    else if (tmpControl is RuleCompletionNode)
                    {
                        // Completion, ignore and process nodes end the current chain; any
                        // endpoints they have are not followed.
                        _sortedFlow.Add(tmpObj);
                        //do nothing
                        tmpControl = null;
                    }
                    else if (tmpControl is RuleIgnoreNode)
                    {
                        _sortedFlow.Add(tmpObj);
                        //do nothing
                        tmpControl = null;
                    }
                    else if (tmpControl is RuleProcessNode)
                    {
                        _sortedFlow.Add(tmpObj);

                        //do Nothing
                        tmpControl = null;
                    }
                    else if (tmpControl is RuleStartNode startNode)
                    {
                        _sortedFlow.Add(tmpObj);
                        // Only the start node's first endpoint is followed.
                        if (startNode.Activity.EndPoints.Count > 0)
                        {
                            tmpObj.Children.Add(startNode.Activity.EndPoints[0].TargetId);
                            tmpControl = GetControl(startNode.Activity.EndPoints[0].TargetId);
                        }
                        
                    }
                }
                else
                {
                    // reset to Null an continue with next Element in Stack
                    tmpControl = null;
                }

                // Resumes the most recently deferred condition branch.
                if (tmpControl == null && searchStack.Count > 0)
                {
                    tmpControl = GetControl(searchStack.Pop());
                }

                if (tmpControl == null)
                {
                    // hier muessen nicht angeschlossene Controls hinzugefuegt werden, 
                    foreach (RuleNodeBase item in GraphSource.Items)
                    {
                        // Picks the first item in Items order that is not yet recorded. When every
                        // item is recorded, tmpControl stays null and the walk ends.
                        if (_sortedFlow.Find(i => i.CurrentGuid == item.Id) == null)
                        {
                            tmpControl = GetControl(item.Id);
                            break;
                        }
                    }
                }
            }

            if (returnStack.Count > 0)
            {
                foreach (var tmpGuid in returnStack)
                {
                    var obj = new FlowControlObject(tmpGuid);
                    _sortedFlow.Add(obj);
                }
            }

            // Skips the first entry, the root of the walk, so it keeps no parents. Every other
            // entry without parents gets each node whose first or second endpoint targets it, in
            // Items order. Step2 uses only the first of these.
            var isStartNode = true;
            foreach (var tmpObj in _sortedFlow)
            {
                if (!isStartNode)
                {
                    if (tmpObj.Parents.Count == 0)
                    {
                        foreach (RuleNodeBase node in GraphSource.Items)
                        {
                            // && binds tighter than ||, so each half checks the endpoint count
                            // before it indexes.
                            if (node.Activity.EndPoints.Count > 0 && node.Activity.EndPoints[0].TargetId == tmpObj.CurrentGuid ||
                                node.Activity.EndPoints.Count > 1 && node.Activity.EndPoints[1].TargetId == tmpObj.CurrentGuid)
                            {
                                tmpObj.Parents.Add(node.Id);
                            }
                        }
                    }
                }
                else
                {
                    isStartNode = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Places each node in grid units. A condition node's first target goes one column right on
        /// the parent's row. Its second target goes into the parent's column, one row below the
        /// deepest row used from that column rightwards. Children of other nodes go down if they
        /// are condition or ignore nodes and right if they are completion or process nodes.
        /// </summary>
        private bool Step2()
        {
            var retVal = true;

            //create a list of max Y to each position on x
            _listMaxX = new List<int>();
            // Builds 49 entries, each starting at row 1.
            for (int i = 1; i < 50; i++)
            {
                _listMaxX.Add(1);
            }

            int currentPosX = 0, currentPosY = 0;
            var currentRow = true;

            var defaultPoint = new Point(0, 0);

            foreach (FlowControlObject item in _sortedFlow)
            {
                var node = GetControl(item.CurrentGuid);

                // Leaves any node that already has a position other than (0,0).
                if (node.Position != defaultPoint)
                {
                    continue;
                }

                // check Current Parent
                RuleNodeBase parent = null;
                // Only the first parent is used. A parent not yet placed is still at (0,0), so its
                // child lands near column 0 or 1.
                if (item.Parents.Count > 0)
                {
                    parent = GetControl(item.Parents[0]);
                }

                if (node is RuleStartNode)
                {
                    // start Node
                    currentPosX = 1;
                    currentPosY = 1;
                    // The start node always takes cell (1,1).
                    node.Position = new Point(1, 1);
                    _listMaxX[currentPosX] = 1;
                }
                else if (parent != null)
                {
                    if (parent is RuleConditionNode conNode)
                    {
                        // Example: condition at (2,1). Its first target goes to (3,1). If the
                        // largest _listMaxX value from column 2 onwards is 3, its second target
                        // goes to (2,4).
                        if (conNode.Activity.EndPoints[0].TargetId == node.Id)
                        {
                            // Item is a plus Child check Row exists
                            currentPosX = (int)parent.Position.X + 1;
                            currentPosY = (int)parent.Position.Y;

                            node.Position = new Point(currentPosX, currentPosY);

                            SetCurrentMaxY(currentPosX, currentPosY);
                        }
                        else
                        {
                            // Item is a minus Child check Row exists
                            currentPosX = (int)parent.Position.X;
                            currentPosY = GetCurrentMaxY(currentPosX) + 1;

                            node.Position = new Point(currentPosX, currentPosY);
                            SetCurrentMaxY(currentPosX, currentPosY);
                        }
                    }
                    else
                    {
                        switch (node)
                        {
                            // A start node below a non-condition parent matches no case here and
                            // stays at (0,0).
                            case RuleConditionNode:
                                currentPosX = (int)parent.Position.X;
                                currentPosY = GetCurrentMaxY(currentPosX) + 1;

                                node.Position = new Point(currentPosX, currentPosY);
                                SetCurrentMaxY(currentPosX, currentPosY);
                                break;
                            case RuleCompletionNode:
                                {
                                    currentPosX = (int)parent.Position.X + 1;
                                    currentPosY = (int)parent.Position.Y;

                                    node.Position = new Point(currentPosX, currentPosY);
                                    SetCurrentMaxY(currentPosX, currentPosY);
                                    break;
                                }
                            case RuleIgnoreNode:
                                currentPosX = (int)parent.Position.X;
                                currentPosY = GetCurrentMaxY(currentPosX) + 1;

                                node.Position = new Point(currentPosX, currentPosY);
                                SetCurrentMaxY(currentPosX, currentPosY);
                                break;
                            case RuleProcessNode:
                                currentPosX = (int)parent.Position.X + 1;
                                currentPosY = (int)parent.Position.Y;

                                node.Position = new Point(currentPosX, currentPosY);
                                SetCurrentMaxY(currentPosX, currentPosY);
                                break;
                        }
                    }
                }
                else
                {
                    // alle Nodes ohne Parent, müssten Starts sein
                    if (currentRow)
                    {
                        currentPosX = 1;
                        currentPosY = GetCurrentMaxY(currentPosX) + 1;

                        currentRow = false;
                        node.Position = new Point(currentPosX, currentPosY);
                    }
                    else
                    {
                        currentPosX += 1;
                        node.Position = new Point(currentPosX, currentPosY);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Converts grid cells to pixels for every item. Example: cell (3,2) becomes (600,350), and
        /// a node left at (0,0) stays at (0,0).
        /// </summary>
        private bool Step3()
        {
            var retVal = true;

            const int xPosFactor = 200;
            const int yPosFactor = 175;

            foreach (RuleNodeBase node in GraphSource.Items)
            {
                node.Position = new Point(node.Position.X * xPosFactor, node.Position.Y * yPosFactor);
            }
            return retVal;
        }

        /// <summary>
        /// Finds the largest value from currentX to the end and writes it back into all of those
        /// entries, so later lookups at those columns start from at least that row. Example: with
        /// values 1,3,2 from column 1 and currentX = 1, the method returns 3 and every entry from
        /// column 1 onwards becomes 3.
        /// </summary>
        private int GetCurrentMaxY(int currentX)
        {
            var maxInRow = 0;
            for (var i = currentX; i < _listMaxX.Count; i++)
            {
                if (_listMaxX[i] > maxInRow)
                {
                    maxInRow = _listMaxX[i];
                }
            }

            for (var i = currentX; i < _listMaxX.Count; i++)
            {
                _listMaxX[i] = maxInRow;
            }

            return maxInRow;
        }

        /// <summary>
        /// Only raises a column's value, never lowers it.
        /// </summary>
        private void SetCurrentMaxY(int x, int y)
        {
            if (_listMaxX[x] < y)
            {
                _listMaxX[x] = y;
            }
        }

        /// <summary>
        /// Performs a linear search by Id and returns null when no item matches. Step1 treats null
        /// as the end of a chain.
        /// </summary>
        private RuleNodeBase GetControl(Guid guid)
        {
            foreach (RuleNodeBase node in GraphSource.Items)
            {
                if (node.Id == guid)
                {
                    return node;
                }
            }

            return null;
        }
    }
}
