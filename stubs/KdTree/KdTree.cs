// Stand-in for the KdTree package, written from how the callers in src/ use it.
// A k-d tree with insertion and Euclidean radius search.
using System;
using System.Collections.Generic;
using KdTree.Math;

namespace KdTree
{
    /// <summary>
    /// k-d tree over points with <c>dimensions</c> coordinates of type TKey. Points are split on
    /// axis (depth mod dimensions): smaller coordinates go left, equal or larger go right. Equal
    /// points are all kept.
    /// </summary>
    public class KdTree<TKey, TValue>
    {
        private readonly int _dimensions;
        private readonly ITypeMath<TKey> _math;
        private KdTreeNode<TKey, TValue> _root;

        public KdTree(int dimensions, ITypeMath<TKey> typeMath)
        {
            if (dimensions < 1) throw new ArgumentOutOfRangeException(nameof(dimensions));
            _dimensions = dimensions;
            _math = typeMath ?? throw new ArgumentNullException(nameof(typeMath));
        }

        public int Dimensions => _dimensions;

        /// <summary>Number of stored points.</summary>
        public int Count { get; private set; }

        /// <summary>Adds a point (the array is copied) with its value. Always returns true.</summary>
        public bool Add(TKey[] point, TValue value)
        {
            CheckPoint(point);
            var node = new KdTreeNode<TKey, TValue>((TKey[])point.Clone(), value);
            Count++;
            if (_root == null)
            {
                _root = node;
                return true;
            }
            var parent = _root;
            int depth = 0;
            while (true)
            {
                int axis = depth % _dimensions;
                bool left = _math.Compare(node.Point[axis], parent.Point[axis]) < 0;
                var next = left ? parent.Left : parent.Right;
                if (next == null)
                {
                    if (left) parent.Left = node;
                    else parent.Right = node;
                    return true;
                }
                parent = next;
                depth++;
            }
        }

        /// <summary>
        /// All stored points whose Euclidean distance to <paramref name="center"/> is at most
        /// <paramref name="radius"/>, nearest first. A positive <paramref name="count"/> keeps only
        /// that many of the nearest ones.
        /// </summary>
        public KdTreeNode<TKey, TValue>[] RadialSearch(TKey[] center, TKey radius, int count = 0)
        {
            CheckPoint(center);
            var radiusSquared = _math.Multiply(radius, radius);
            var found = new List<(KdTreeNode<TKey, TValue> Node, TKey Dist)>();
            if (_root == null || _math.Compare(radius, _math.Zero) < 0) return new KdTreeNode<TKey, TValue>[0];

            var stack = new Stack<(KdTreeNode<TKey, TValue> Node, int Depth)>();
            stack.Push((_root, 0));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                var dist = DistanceSquared(center, node.Point);
                if (_math.Compare(dist, radiusSquared) <= 0) found.Add((node, dist));

                int axis = depth % _dimensions;
                var diff = _math.Subtract(center[axis], node.Point[axis]);
                bool centerLeft = _math.Compare(diff, _math.Zero) < 0;
                var near = centerLeft ? node.Left : node.Right;
                var far = centerLeft ? node.Right : node.Left;
                // The far side lies across the splitting plane, so it can only hold matches when
                // the plane is within the radius.
                if (far != null && _math.Compare(_math.Multiply(diff, diff), radiusSquared) <= 0) stack.Push((far, depth + 1));
                if (near != null) stack.Push((near, depth + 1));
            }

            found.Sort((a, b) => _math.Compare(a.Dist, b.Dist));
            int n = count > 0 ? System.Math.Min(count, found.Count) : found.Count;
            var result = new KdTreeNode<TKey, TValue>[n];
            for (int i = 0; i < n; i++) result[i] = found[i].Node;
            return result;
        }

        private TKey DistanceSquared(TKey[] a, TKey[] b)
        {
            var sum = _math.Zero;
            for (int i = 0; i < _dimensions; i++)
            {
                var d = _math.Subtract(a[i], b[i]);
                sum = _math.Add(sum, _math.Multiply(d, d));
            }
            return sum;
        }

        private void CheckPoint(TKey[] point)
        {
            if (point == null) throw new ArgumentNullException(nameof(point));
            if (point.Length != _dimensions)
                throw new ArgumentException($"Expected a point with {_dimensions} coordinates, got {point.Length}.", nameof(point));
        }
    }
}
