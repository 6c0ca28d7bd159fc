/*
 * Checks one frame of polar points against a sector, a radius limit and an intensity limit, and
 * reports true or false. OnEnable reads the properties and works out a minimum point count once.
 * Each ExecuteAsync call takes one frame from InputLd19RawData and writes exactly one result to
 * OutputExamineResult. The result is true when enough points pass all three filters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.DataType;

namespace Norvilin.Robobase.Component.Driver.Lidar
{
    [Serializable]
    public class Ld19DataExaminator : BaseComponent
    {
        private double _startRad;
        private double _rangRad;
        private double _filterRadius;
        private double _filterIntense;

        /// <summary>
        /// Minimum number of passing points for a true result. OnEnable derives it from
        /// _totalCount, _validFactor and the share of a full turn that the sector covers.
        /// </summary>
        private int _validNumber;
        /// <summary>
        /// Defaults apply only when the optional TotalCount or ValidFactor property is absent. When
        /// present, GetProperty overrides them in OnEnable.
        /// </summary>
        private int _totalCount = 500;
        private double _validFactor = 0.8;

        public InputPort<Stamp<(PolarPoint[] points, double[] intensities)>> InputLd19RawData =
            new InputPort<Stamp<(PolarPoint[] points, double[] intensities)>>();

        public OutputPort<Stamp<bool>> OutputExamineResult = new OutputPort<Stamp<bool>>();

        public Ld19DataExaminator()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "StartRad",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "RangeRad",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "FilterRange",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "FilterIntense",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "TotalCount",
                PropertyType = typeof(int),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "ValidFactor",
                PropertyType = typeof(double),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            _startRad = (double) GetProperty("StartRad");
            _rangRad = (double) GetProperty("RangeRad");
            _filterRadius = (double) GetProperty("FilterRange");
            _filterIntense = (double) GetProperty("FilterIntense");
            var totalCount = GetProperty("TotalCount");
            if (totalCount != null)
            {
                _totalCount = (int) totalCount;
            }

            var validFactor = GetProperty("ValidFactor");
            if (validFactor != null)
            {
                _validFactor = (double) validFactor;
            }

            // Example: with the defaults 500 and 0.8 and RangeRad = π, 500 * 0.8 * |π/2/π| = 200
            // points are needed. Math.Abs gives a negative range the same count as a positive one.
            // Convert.ToInt16 rounds to the nearest integer and throws OverflowException above
            // 32767.
            _validNumber = Convert.ToInt16(_totalCount * _validFactor * Math.Abs(_rangRad / 2 / Math.PI));
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var ld19Stamp = await InputLd19RawData.ReadAsync(cancellationToken);
            var (points, intensities) = ld19Stamp.Data;
            // Intensities are paired with points by index, so arrays of different lengths are
            // rejected as false without counting.
            if (points.Length != intensities.Length)
            {
                await OutputExamineResult.WriteAsync(StampFactory.Make(false), cancellationToken);
                return;
            }

            var count = 0;
            for (var i = 0; i < points.Length; i++)
            {
                // A point is skipped if it is brighter than _filterIntense, farther than
                // _filterRadius, or outside the sector. Values equal to either limit still count.
                if (intensities[i] > _filterIntense
                    || points[i].Radius > _filterRadius
                    || !MathExtend.IsAngleInRange(_startRad, _rangRad, points[i].Theta))
                {
                    continue;
                }

                count++;
            }

            // An empty frame gives count 0, which is true only when _validNumber rounded to 0 (for
            // example RangeRad = 0).
            if (count < _validNumber)
            {
                await OutputExamineResult.WriteAsync(StampFactory.Make(false), cancellationToken);
            }
            else
            {
                await OutputExamineResult.WriteAsync(StampFactory.Make(true), cancellationToken);
            }
        }
    }
}
