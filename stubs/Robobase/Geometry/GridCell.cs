// Part of the stand-in of the Robobase host geometry: one cell index of a GridMap2D.
namespace Norvilin.Robobase.Geometry
{
    /// <summary>Cell index in a GridMap2D: X is the column (0..GridWidth-1), Y the row (0..GridHeight-1).</summary>
    [Serializable]
    public struct GridCell
    {
        public int X { get; set; }
        public int Y { get; set; }

        public GridCell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => $"({X}, {Y})";
    }
}
