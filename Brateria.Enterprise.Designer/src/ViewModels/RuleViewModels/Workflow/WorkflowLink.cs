/*
 * A diagram link between two nodes that carries the workflow end point it stands for. Its label
 * text comes from that end point, and RefreshView tells bound views to read it again.
 */
using Brateria.Enterprise.Common.Structures;

using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;

using Telerik.Windows.Diagrams.Core;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
	public class WorkflowLink : LinkViewModelBase<NodeViewModelBase>
	{
		#region Constructor
		/// <summary>
		/// Creates a link without end nodes or an arrow cap.
		/// </summary>
		public WorkflowLink() { }

		public WorkflowLink(NodeViewModelBase source, NodeViewModelBase target)
			: base(source, target)
		{
			// Draws a filled arrow at the target end to show the direction of flow.
			TargetCapType = CapType.Arrow1Filled;
		}

        #endregion

        #region Public properties

        public string Description
		{
			get
			{
				// Empty when there is no end point or it has no description.
				return EndPoint?.Description ?? "";
			}
		}

		public WorkflowEndPoint EndPoint { get; set; }

		public string SourceConnectorPosition { get; set; }

		#endregion

		#region Public methods
		/// <summary>
		/// Refreshes the view.
		/// </summary>
		public void RefreshView()
		{
			// Description is computed and EndPoint raises no change notification, so callers
			// invoke this after changing either.
			OnPropertyChanged("Description");
		} 
		#endregion

		public override string ToString()
		{
			return Description;
		}
	}
}
