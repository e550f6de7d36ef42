/*
 * Event data naming the tree node whose subtree search has finished.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;
    using System.Windows.Forms;

    public class SearchCompleteEventArgs : EventArgs
    {
        public TreeNode RootNode { get; set; }
    }
}
