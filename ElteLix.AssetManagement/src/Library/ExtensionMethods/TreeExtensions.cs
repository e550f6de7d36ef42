/*
 * Axis queries over ITreeNode trees in the style of LINQ to XML, and all of them are lazy.
 * Ancestors walk Parent links up to the root, sibling queries split the parent's Elements around
 * the node, and descendants come from a recursive depth-first pre-order walk. The AndSelf forms
 * yield the node itself first.
 */
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Library.Collections;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class TreeExtensions
    {
        public static IEnumerable<ITreeNode<T>> Ancestors<T>(this ITreeNode<T> obj)
        {
            ITreeNode<T> node = obj.Parent;
            while (node != null)
            {
                yield return node;
                node = node.Parent;
            }
        }

        public static IEnumerable<ITreeNode<T>> AncestorsAndSelf<T>(
            this ITreeNode<T> obj)
        {
            yield return obj;
            foreach (var ancestor in obj.Ancestors<T>())
                yield return ancestor;
        }

        public static IEnumerable<ITreeNode<T>> ElementsAndSelf<T>(
            this ITreeNode<T> obj)
        {
            yield return obj;
            // Only direct children follow the node here, not deeper descendants.
            foreach (var element in obj.Elements())
                yield return element;
        }

        public static IEnumerable<ITreeNode<T>> ElementsBeforeSelf<T>(
            this ITreeNode<T> obj)
        {
            // Siblings are split at the first one that Equals the node, and a root has no
            // siblings.
            if (obj.Parent != null)
            {
                // ReSharper disable once RedundantEnumerableCastCall
                return obj.Parent.Elements().TakeWhile(node => !node.Equals(obj));
            }
            return Enumerable.Empty<ITreeNode<T>>();
        }

        public static IEnumerable<ITreeNode<T>> ElementsAfterSelf<T>(
            this ITreeNode<T> obj)
        {
            if (obj.Parent != null)
            {
                // ReSharper disable once RedundantEnumerableCastCall
                return obj.Parent.Elements().SkipWhile(node => !node.Equals(obj)).Skip(1);
            }
            return Enumerable.Empty<ITreeNode<T>>();
        }   

        /// <summary>
        /// Each child is yielded before its own subtree, so a root with children A (which holds A1)
        /// and B yields A, A1, B. Nested iterators make each step cost more as depth grows.
        /// </summary>
        public static IEnumerable<ITreeNode<T>> Descendants<T>(
            this ITreeNode<T> obj)
        {
            foreach (var element in obj.Elements())
            {
                yield return element;
                foreach (var descendant in element.Descendants<T>())
                    yield return descendant;
            }
        }

        public static IEnumerable<ITreeNode<T>> DescendantsAndSelf<T>(
            this ITreeNode<T> obj)
        {
            yield return obj;
            foreach (var descendant in obj.Descendants<T>())
                yield return descendant;
        }
    }
}
