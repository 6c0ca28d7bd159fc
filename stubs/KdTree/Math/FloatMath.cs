// Stand-in for the KdTree package, written from how the callers in src/ use it.
// Coordinate arithmetic for float keys.
namespace KdTree.Math
{
    /// <summary><see cref="ITypeMath{T}"/> for float coordinates.</summary>
    public class FloatMath : ITypeMath<float>
    {
        public int Compare(float a, float b) => a.CompareTo(b);

        public float Zero => 0f;

        public float Add(float a, float b) => a + b;

        public float Subtract(float a, float b) => a - b;

        public float Multiply(float a, float b) => a * b;
    }
}
