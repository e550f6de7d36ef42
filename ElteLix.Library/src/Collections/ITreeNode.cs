/*
 * Contract for a node in a tree of values: each node knows its parent, holds one value and can
 * add, remove, find and list child nodes.
 */
using System.Collections.Generic;

namespace ElteLix.Library.Collections
{
    public interface ITreeNode<T>
    {
        ITreeNode<T> Parent { get; }
        T Value { get; }

        IEnumerable<ITreeNode<T>> Elements();
        ITreeNode<T> AddNode(T value);
        ITreeNode<T> AddNode(ITreeNode<T> node);
        void RemoveNode(T value);
        void RemoveNode(ITreeNode<T> node);
        ITreeNode<T> FindNode(T value);
        ITreeNode<T> FindNode(ITreeNode<T> node);
    }
}
