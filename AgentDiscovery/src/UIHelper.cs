using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Visual and logical tree helpers.
    /// </summary>
    internal static class UIHelper
    {
        /// <summary>
        /// Finds a Parent of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the queried item.</param>
        /// <returns>The first parent item that matches the submitted type parameter.
        /// If not matching item can be found, a null reference is being returned.</returns>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            // This recurses one level per ancestor until a match is found or the root returns
            // null.
            if (parent != null)
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level
                return FindParent<T>(parentObject);
            }
        }

        /// <summary>
        /// Logical and content parents are tried first. Content elements such as Hyperlink and Run
        /// are not Visuals, and VisualTreeHelper.GetParent throws for them.
        /// </summary>
        static DependencyObject GetParent(DependencyObject child)
        {
            var frameworkContentElement = child as FrameworkContentElement;
            if (frameworkContentElement != null)
            {
                var parent = frameworkContentElement.Parent;
                if (parent != null) return parent;
            }

            var contentElement = child as ContentElement;
            if (contentElement != null)
            {
                var parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;
            }

            var frameworkElement = child as FrameworkElement;
            if (frameworkElement != null)
            {
                var parent = frameworkElement.Parent;
                if (parent != null) return parent;
            }
            
            // This is reached only when no logical or content parent exists, as with template
            // parts, which have only a visual parent.
            return VisualTreeHelper.GetParent(child);
        }

    }
}
