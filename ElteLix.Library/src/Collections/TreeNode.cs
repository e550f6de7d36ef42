/*
 * Children sit in a private list and match by value alone. Adds, removes and finds by value wrap
 * the value in a temporary node and go through the node overloads, which rely on the overridden
 * Equals. Adding returns an existing equal child instead of storing another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ElteLix.Library.ExtensionMethods;

namespace ElteLix.Library.Collections
{
    public class TreeNode<T> : ITreeNode<T>
    {
        #region fields
        private List<ITreeNode<T>> _elements;
        #endregion

        #region constructors
        public TreeNode()
        {
            Value = default(T);
            _elements = new List<ITreeNode<T>>();
        }

        public TreeNode(T value) : this()
        {
            Value = value;
        }

        /// <summary>
        /// Copies only the value, not the source node's parent or children.
        /// </summary>
        public TreeNode(ITreeNode<T> node) : this(node.Value)
        { }
        #endregion

        #region properties
        public ITreeNode<T> Parent { get; private set; }
        public T Value { get; protected set; }
        #endregion

        #region methods
        public ITreeNode<T> AddNode(T value)
        {
            return AddNode(new TreeNode<T>(value));
        }

        public ITreeNode<T> AddNode(ITreeNode<T> node)
        {
            var found = Elements().FirstOrDefault(item => item.Equals(node)).IfNull(() =>
            {
                // A fresh copy holding just the value is stored, so the passed node's children are
                // not carried over and only the copy gets this node as Parent.
                var element = new TreeNode<T>(node.Value) { Parent = this };
                _elements.Add(element);

                return element;
            });

            return found;
        }

        public void RemoveNode(T value)
        {
            RemoveNode(new TreeNode<T>(value));
        }

        public void RemoveNode(ITreeNode<T> node)
        {
            // Since AddNode never stores two equal children, this removes at most one; the removed
            // child keeps its Parent reference.
            _elements.RemoveAll(item => item.Equals(node));
        }

        public ITreeNode<T> FindNode(T value)
        {
            return FindNode(new TreeNode<T>(value));
        }

        public ITreeNode<T> FindNode(ITreeNode<T> node)
        {
            return Elements().FirstOrDefault(item => item.Equals(node));
        }

        public IEnumerable<ITreeNode<T>> Elements()
        {
            return _elements;
        }

        public override bool Equals(object obj)
        {
            var node = obj as ITreeNode<T>;
            if (node == null) { return false; }

            // Parent and children are ignored: nodes match when their values are equal by
            // object.Equals, including when both values are null.
            return object.Equals(node.Value, Value);
        }

        public override int GetHashCode()
        {
            // Equals treats all null-valued nodes as equal, so all of them share one hash code.
            if (Value == null) { return 0; }

            return Value.GetHashCode();
        }

        public static bool operator ==(TreeNode<T> left, TreeNode<T> right)
        {
            // The object casts keep the null check from recursing into this operator.
            if ((object)left == null) { return (object)right == null; }

            return left.Equals(right);
        }

        public static bool operator !=(TreeNode<T> left, TreeNode<T> right)
        {
            return !(left == right);
        }
        #endregion
    }
}
