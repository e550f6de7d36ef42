/*
 * Lazily walks an ITreeNode<T> tree: up through Parent links, and down or sideways through the
 * sequences that Elements() returns. Every method is deferred, so nothing is read until the caller
 * enumerates. The AndSelf variants yield the starting node first, then the same nodes as the
 * matching method.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ElteLix.Library.Collections;

namespace ElteLix.Library.ExtensionMethods
{
    public static class TreeExtensions
    {
        public static IEnumerable<ITreeNode<T>> Ancestors<T>(this ITreeNode<T> obj)
        {
            var node = obj.Parent;
            // The walk stops at the first node whose Parent is null, so a root yields nothing.
            while (node != null)
            {
                yield return node;
                node = node.Parent;
            }
        }

        public static IEnumerable<ITreeNode<T>> AncestorsAndSelf<T>(this ITreeNode<T> obj)
        {
            yield return obj;
            foreach (var node in Ancestors<T>(obj))
            {
                yield return node;
            }
        }

        public static IEnumerable<ITreeNode<T>> ElementsAndSelf<T>(this ITreeNode<T> obj)
        {
            yield return obj;
            foreach (var node in obj.Elements())
            {
                yield return node;
            }
        }

        public static IEnumerable<ITreeNode<T>> ElementsBeforeSelf<T>(this ITreeNode<T> obj)
        {
            if (obj.Parent != null)
            {
                // Siblings are matched with Equals. For siblings A, B, C and obj B, this yields A;
                // if no sibling matches, it yields every sibling.
                return obj.Parent.Elements().TakeWhile(node => !node.Equals(obj));
            }
            return Enumerable.Empty<ITreeNode<T>>();
        }

        public static IEnumerable<ITreeNode<T>> ElementsAfterSelf<T>(this ITreeNode<T> obj)
        {
            if (obj.Parent != null)
            {
                // Skip(1) drops obj itself. For siblings A, B, C and obj B, this yields C; if no
                // sibling matches, it yields nothing.
                return obj.Parent.Elements().SkipWhile(node => !node.Equals(obj)).Skip(1);
            }
            return Enumerable.Empty<ITreeNode<T>>();
        }

        public static IEnumerable<ITreeNode<T>> Descendants<T>(this ITreeNode<T> obj)
        {
            foreach (var node in obj.Elements())
            {
                yield return node;
                // Recursing right after each node gives depth-first pre-order. For a root with
                // children A (which has child A1) and B, this yields A, A1, B.
                foreach (var descendant in Descendants<T>(node))
                {
                    yield return descendant;
                }
            }
        }

        public static IEnumerable<ITreeNode<T>> DescendantsAndSelf<T>(this ITreeNode<T> obj)
        {
            yield return obj;
            foreach (var node in Descendants(obj))
            {
                yield return node;
            }
        }
    }
}
