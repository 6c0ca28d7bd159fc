// Part of the stand-in of the Robobase host geometry: a 2D grid of double values over a rectangle in a local frame.
using System.Numerics;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Geometry
{
    /// <summary>
    /// Width × Height metres split into square cells of Resolution metres. The local frame is the frame
    /// of WorldOrigin and the map is centred on it: local (0, 0) is the middle of the grid, cell (0, 0) is
    /// the corner at (-Width/2, -Height/2). Cells start at 0; reading outside the grid gives NaN and
    /// writing outside the grid is ignored.
    /// </summary>
    [Serializable]
    public class GridMap2D
    {
        [JsonProperty]
        private double[] _cells;

        public double Width { get; set; }
        public double Height { get; set; }
        public double Resolution { get; set; }
        public Pose2D WorldOrigin { get; set; }

        [JsonIgnore]
        public int GridWidth => CellCount(Width);

        [JsonIgnore]
        public int GridHeight => CellCount(Height);

        public GridMap2D()
        {
        }

        public GridMap2D(double width, double height, double resolution, Pose2D worldOrigin)
        {
            Width = width;
            Height = height;
            Resolution = resolution;
            WorldOrigin = worldOrigin;
        }

        public double this[int x, int y]
        {
            get => x < 0 || y < 0 || x >= GridWidth || y >= GridHeight ? double.NaN : Cells()[x * GridHeight + y];
            set
            {
                if (x < 0 || y < 0 || x >= GridWidth || y >= GridHeight) return;
                Cells()[x * GridHeight + y] = value;
            }
        }

        public double this[GridCell cell]
        {
            get => this[cell.X, cell.Y];
            set => this[cell.X, cell.Y] = value;
        }

        /// <summary>The cell containing a local position (it may lie outside the grid).</summary>
        public Point2D LocalToGrid(Vector2 local)
        {
            return new Point2D((int)Math.Floor((local.X + Width / 2) / Resolution),
                               (int)Math.Floor((local.Y + Height / 2) / Resolution));
        }

        /// <summary>The local position of the centre of a cell.</summary>
        public Vector2 GridToLocal(GridCell cell)
        {
            return new Vector2((float)((cell.X + 0.5) * Resolution - Width / 2),
                               (float)((cell.Y + 0.5) * Resolution - Height / 2));
        }

        /// <summary>Visits every cell, column by column.</summary>
        public void Each(Action<GridCell> action) => Each((cell, _) => action(cell));

        /// <summary>Visits every cell with its value, column by column.</summary>
        public void Each(Action<GridCell, double> action)
        {
            int w = GridWidth, h = GridHeight;
            for (var x = 0; x < w; x++)
            for (var y = 0; y < h; y++)
                action(new GridCell(x, y), this[x, y]);
        }

        private int CellCount(double size)
        {
            return Resolution > 0 && size > 0 ? (int)Math.Ceiling(size / Resolution - 1e-9) : 0;
        }

        private double[] Cells()
        {
            var count = GridWidth * GridHeight;
            if (_cells == null || _cells.Length != count) _cells = new double[count];
            return _cells;
        }
    }
}
