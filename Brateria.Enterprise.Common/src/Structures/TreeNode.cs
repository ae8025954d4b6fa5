using System;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// A node of an export destination's tree: the kind of container and its address on the server.
    /// </summary>
    public class TreeNode
    {
        public enum ContainerTypes
        {
            Folder,
            Site,
            Library,
            Site_Template,
            Web_Template,
        }

        public ContainerTypes ContainerType { get; set; }

        public Uri ServerUri { get; set; }

        public string ServerRelativeUrl { get; set; }
    }
}
