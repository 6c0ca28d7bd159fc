// Part of the stand-in of the Robobase host geometry: an integer grid coordinate returned by GridMap2D.
namespace Norvilin.Robobase.Geometry
{
    /// <summary>Integer grid coordinate (column X, row Y); converts to the GridCell with the same indices.</summary>
    [Serializable]
    public struct Point2D
    {
        public int X { get; set; }
        public int Y { get; set; }

        public Point2D(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static implicit operator GridCell(Point2D point) => new GridCell(point.X, point.Y);

        public override string ToString() => $"({X}, {Y})";
    }
}
