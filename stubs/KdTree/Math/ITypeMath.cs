// Stand-in for the KdTree package, written from how the callers in src/ use it.
// Arithmetic the generic tree needs on its coordinate type.
namespace KdTree.Math
{
    /// <summary>Arithmetic and ordering on the coordinate type T of a k-d tree.</summary>
    public interface ITypeMath<T>
    {
        /// <summary>Negative if a &lt; b, zero if equal, positive if a &gt; b.</summary>
        int Compare(T a, T b);

        T Zero { get; }

        T Add(T a, T b);

        T Subtract(T a, T b);

        T Multiply(T a, T b);
    }
}
