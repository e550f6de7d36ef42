/*
 * Generic tree node with a parent link and enumerable children. Nodes can be added, removed or
 * found either by value or by node, and both AddNode overloads return a node.
 */
namespace ElteLix.AssetManagement.Library.Collections
{
    public interface ITreeNode<T>
    {
        ITreeNode<T> Parent { get; }
        T Value { get; }

        System.Collections.Generic.IEnumerable<ITreeNode<T>> Elements();

        ITreeNode<T> AddNode(T value);
        ITreeNode<T> AddNode(ITreeNode<T> node);

        void RemoveNode(T value);
        void RemoveNode(ITreeNode<T> node);

        ITreeNode<T> FindNode(T value);
        ITreeNode<T> FindNode(ITreeNode<T> node);
    }

}
