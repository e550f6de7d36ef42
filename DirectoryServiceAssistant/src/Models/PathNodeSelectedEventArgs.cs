/*
 * Event data carrying one PathNode, fixed at construction and read-only to handlers.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;

    public class PathNodeSelectedEventArgs : EventArgs
    {
        public PathNodeSelectedEventArgs(PathNode pathNode)
        {
            this.PathNode = pathNode;
        }

        public PathNode PathNode { get; private set; }
    }
}
