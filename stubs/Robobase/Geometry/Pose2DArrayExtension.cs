// Part of the stand-in of the Robobase host geometry: extension methods on pose arrays.
namespace Norvilin.Robobase.Geometry
{
    public static class Pose2DArrayExtension
    {
        /// <summary>
        /// Mean position of the poses, with the circular mean of their headings; an empty array gives a
        /// pose at the origin.
        /// </summary>
        public static Pose2D Average(this Pose2D[] poses)
        {
            if (poses.Length == 0) return Pose2D.Zero;
            var x = poses.Average(p => (double)p.Position.X);
            var y = poses.Average(p => (double)p.Position.Y);
            var direction = Math.Atan2(poses.Sum(p => Math.Sin(p.Direction)), poses.Sum(p => Math.Cos(p.Direction)));
            return new Pose2D(x, y, direction);
        }

        /// <summary>
        /// Splits a path into splitNum consecutive pieces that share their joining point: piece i starts at
        /// i·(n / splitNum) and holds one point more than that step, the last piece runs to the end.
        /// splitNum is reduced to n - 1 so each piece has at least two points; splitNum ≤ 0 gives null.
        /// </summary>
        public static Pose2D[][] SplitPathWithOverlap(this Pose2D[] path, int splitNum)
        {
            if (splitNum <= 0) return null;
            splitNum = Math.Min(splitNum, path.Length - 1);
            var baseSize = path.Length / splitNum;
            var result = new Pose2D[splitNum][];
            for (var i = 0; i < splitNum; i++)
            {
                var start = i * baseSize;
                var length = i == splitNum - 1 ? path.Length - start : baseSize + 1;
                result[i] = path.Skip(start).Take(length).ToArray();
            }

            return result;
        }
    }
}
