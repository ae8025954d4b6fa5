/*
 * Represents one browsable destination node in an export tree. The constructor stores the node,
 * import helper and export settings, and picks the icon from the node's container type.
 * LoadSubFolders prepares a cancellation token for the helper. Name, lazy-load flag and parent are
 * passed to the tree item base class, which holds the hierarchy.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Threading;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    public abstract class BaseDestinationBrowseItemViewModel : TreeViewItemViewModel
    {
        TreeNode node;
        IImportHelper helper;
        IExportSettings settings;

        #region Constructor

        public BaseDestinationBrowseItemViewModel(bool bLazyLoadChildren, string name, TreeViewItemViewModel parent, TreeNode node, 
            IImportHelper helper, IExportSettings settings)
             : base(parent, bLazyLoadChildren, name)
        {
            this.helper = helper;
            this.settings = settings;
            this.IsLoadOnDemand = bLazyLoadChildren;
            this.node = node;
            // Folder and Site share the folder image. Library, Site_Template and Web_Template
            // share the template image. Any other container type keeps whatever Icon the base
            // class already holds.
            switch (node.ContainerType)
            {
                case TreeNode.ContainerTypes.Folder:
                case TreeNode.ContainerTypes.Site:
                    Icon = "/Brateria.Enterprise.Common.UI;component/Images/a.folder.png";
                    break;
                case TreeNode.ContainerTypes.Library:
                case TreeNode.ContainerTypes.Site_Template:
                case TreeNode.ContainerTypes.Web_Template:
                    Icon = "/Brateria.Enterprise.Common.UI;component/Images/a.template.png";
                    break;
                default:
                    Icon = Icon;
                    break;
            }
        }
        #endregion

        public TreeNode Node { get { return node; } }
        public IImportHelper Helper { get { return helper; } }
        public bool IsLoadOnDemand { get; set; }
        public IExportSettings Settings { get { return settings; } }

        CancellationTokenSource cts;

        public void LoadSubFolders() {

            // Joins the node's server base URI with its server-relative path. The result is used
            // only to name the location in the error message.
            Uri relativeUrl = new Uri(node.ServerUri, node.ServerRelativeUrl);
            try {
                // Each call creates a new token source and gives its token to the helper, so the
                // helper holds the token from the latest call. The finally block disposes that
                // source on every path.
                cts = new CancellationTokenSource();
                this.helper.CancellationToken = cts.Token;
            }
            catch (OperationCanceledException) {
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (Exception ex) {
                MessageHandler.SendError($"Error browsing {relativeUrl} : {ex.Message}");
            }
            finally {
                cts.Dispose();
            }
        }
    }
}
