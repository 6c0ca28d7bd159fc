/*
 * Raises edge-triggered warning and emergency flags from one polar scan. Each ExecuteAsync reads a
 * scan and counts the points whose radius lies between _minimumDistance and each threshold. It
 * writes to an output only when that flag differs from the previous run, which is kept in
 * _isWarning and _isEmergency. OnEnable reads the thresholds from two required properties.
 */
using System;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Coordinate.Tools;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class DistanceDetection: BaseComponent
    {
        /// <summary>
        /// Flag states from the previous scan. Both start false, so a clear first scan writes
        /// nothing.
        /// </summary>
        private bool _isEmergency;
        private bool _isWarning;
        private double _minimumDistance;
        public InputPort<Stamp<PolarPoint[]>> InputPolarData = new InputPort<Stamp<PolarPoint[]>>();
        public OutputPort<Stamp<bool>> OutputEmergencySignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputWarningSignal = new OutputPort<Stamp<bool>>();
        private double _emergencyDistance = 0.2;
        private double _warningDistance = 0.5;
        /// <summary>
        /// A zone trips only when strictly more than this many points fall inside it. With 2, at
        /// least three points are needed, so one or two stray returns are ignored.
        /// </summary>
        private int _minDetectPointNum = 2;

        public DistanceDetection()
        {
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "WarningDistance", PropertyType = typeof(double), Required = true });
            this.Constraints.Add(new Constraint() { Type = ConstraintType.Property, PropertyName = "EmergencyDistance", PropertyType = typeof(double), Required = true });
        }

        /// <summary>
        /// Replaces the field defaults of 0.2 and 0.5 with the configured values. The casts need
        /// both properties stored as double.
        /// </summary>
        protected override void OnEnable()
        {
            this._warningDistance = (double)GetProperty("WarningDistance");
            this._emergencyDistance = (double)GetProperty("EmergencyDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await InputPolarData.ReadAsync(token);
            var polarData = data.Data;
            bool isWarning = false;
            // Example with the defaults and _minimumDistance 0: radii 0.3, 0.4, 0.45 and 0.6 give
            // three points under 0.5. That is more than 2, so isWarning is true. Points at or
            // below _minimumDistance are excluded.
            if (polarData.Where(p => p.Radius < _warningDistance && p.Radius > _minimumDistance).ToList().Count > this._minDetectPointNum)
            {
                isWarning = true;
            }

            // Writes only on a transition: true on a rising edge, false on a falling edge, and
            // nothing while the flag is unchanged.
            if (isWarning && !_isWarning)
            {
                await OutputWarningSignal.WriteAsync(StampFactory.Make(true), token);
            }
            else if (!isWarning && _isWarning)
            {
                await OutputWarningSignal.WriteAsync(StampFactory.Make(false), token);
            }

            bool isEmergency = false;
            if (polarData.Where(p => p.Radius < _emergencyDistance && p.Radius >  _minimumDistance).ToList().Count > this._minDetectPointNum)
            {
                isEmergency = true;
            }

            if (isEmergency && !_isEmergency)
            {
                await OutputEmergencySignal.WriteAsync(StampFactory.Make(true), token);
            }
            else if (!isEmergency && _isEmergency)
            {
                await OutputEmergencySignal.WriteAsync(StampFactory.Make(false), token);
            }

            // The state is stored only after both checks, so each comparison above uses the
            // previous scan.
            _isWarning = isWarning;
            _isEmergency = isEmergency;
        }
    }
}
