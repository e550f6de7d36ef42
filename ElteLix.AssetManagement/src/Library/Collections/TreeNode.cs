/*
 * A tree node holding one value and a list of child nodes, where two nodes are equal when their
 * values are equal, whatever their parent or children. Adding, finding and removing children all
 * rely on that value equality, so each value-only overload wraps the value in a fresh node just to
 * compare it. Adding never stores the caller's node: it reuses an equal existing child or stores a
 * new node that copies only the value, with Parent set to this node.
 */
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Collections
{
    public class TreeNode<T> : ITreeNode<T>
    {
        private List<ITreeNode<T>> _elements;

        public TreeNode()
        {
            this.Value = default(T);
            _elements = new List<ITreeNode<T>>();
        }

        public TreeNode(T value)
            : this()
        {
            this.Value = value;
        }

        public TreeNode(ITreeNode<T> node)
            : this(node.Value)
        {
        }

        public ITreeNode<T> Parent
        {
            get;
            private set;
        }

        public T Value
        {
            get;
            protected set;
        }

        public ITreeNode<T> AddNode(T value)
        {
            return this.AddNode(new TreeNode<T>(value));
        }

        public ITreeNode<T> AddNode(ITreeNode<T> node)
        {
            // Returns the existing equal child if there is one, so adding the same value twice
            // yields a single child; otherwise the fallback builds and stores the new child.
            return this.Elements().FirstOrDefault(item => item.Equals(node)).IfNull(() =>
            {
                var newNode = new TreeNode<T>(node.Value) { Parent = this };
                _elements.Add(newNode);
                return newNode;
            });
        }

        public void RemoveNode(T value)
        {
            this.RemoveNode(new TreeNode<T>(value));
        }

        public void RemoveNode(ITreeNode<T> node)
        {
            // Removes every child whose value equals the given node's value; no match leaves the
            // list unchanged.
            _elements.RemoveAll(item => item.Equals(node));
        }

        public ITreeNode<T> FindNode(T value)
        {
            return this.FindNode(new TreeNode<T>(value));
        }

        public ITreeNode<T> FindNode(ITreeNode<T> node)
        {
            return this.Elements().FirstOrDefault(item => item.Equals(node));
        }

        public IEnumerable<ITreeNode<T>> Elements()
        {
            return _elements;
        }

        public override bool Equals(object obj)
        {
            var node = obj as ITreeNode<T>;
            if (node == null)
            {
                return false;
            }

            // object.Equals treats two null values as equal and otherwise calls Equals on the
            // value.
            return object.Equals(node.Value, this.Value);
        }

        public override int GetHashCode()
        {
            // Every null-valued node is equal, so all of them share one hash code.
            if (this.Value == null)
            {
                return 0;
            }
            return this.Value.GetHashCode();
        }

        public static bool operator ==(TreeNode<T> left, TreeNode<T> right)
        {
            // The casts to object keep this check from recursing into the operator; two nulls are
            // equal, and a null left with a non-null right is not.
            if ((object)left == null)
            {
                return (object)right == null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(TreeNode<T> left, TreeNode<T> right)
        {
            return !(left == right);
        }
    }
}
