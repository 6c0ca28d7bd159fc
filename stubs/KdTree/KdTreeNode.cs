// Stand-in for the KdTree package, written from how the callers in src/ use it.
// A stored point and its value, as returned by searches.
namespace KdTree
{
    /// <summary>A point stored in a <see cref="KdTree{TKey, TValue}"/> together with its value.</summary>
    public class KdTreeNode<TKey, TValue>
    {
        public KdTreeNode(TKey[] point, TValue value)
        {
            Point = point;
            Value = value;
        }

        public TKey[] Point { get; }

        public TValue Value { get; }

        internal KdTreeNode<TKey, TValue> Left;
        internal KdTreeNode<TKey, TValue> Right;
    }
}
