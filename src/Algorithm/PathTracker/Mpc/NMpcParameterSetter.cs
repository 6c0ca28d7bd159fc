/*
 * Builds the MPC parameter set from runtime properties when the component is enabled, then
 * publishes it on request or whenever an input changes it. OnEnable must run before ExecuteAsync,
 * because every handler reads or changes the single _nMpcParameter instance it creates. Left and
 * right boundaries are stored in user data, so values set at runtime take priority over the
 * properties on the next enable. Chassis messages fill in the velocity and steer limits, which
 * OnEnable does not set. A query trigger publishes the current set unchanged.
 */
using Norvilin.Robobase.Geometry;
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc
{
    [Serializable]
    public class NMpcParameterSetter : BaseComponent
    {
        /// <summary>
        /// Mpc参数
        /// </summary>
        private NMpcParameter _nMpcParameter;

        public const string LeftBoundaryName = "LeftBoundary";
        public const string RightBoundaryName = "RightBoundary";

        public InputPort<Stamp<Trigger>> InputQueryParamTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<double>> InputLeftBoundary = new InputPort<Stamp<double>>();
        public InputPort<Stamp<double>> InputRightBoundary = new InputPort<Stamp<double>>();
        public InputPort<Stamp<RobotDifferenceParameters>> InputDifferenceParameters = new InputPort<Stamp<RobotDifferenceParameters>>();
        public InputPort<Stamp<RobotAckermanParameters>> InputAckermanParameters = new InputPort<Stamp<RobotAckermanParameters>>();
        public InputPort<Stamp<double>> InputTargetSpeedRatio = new InputPort<Stamp<double>>();

        public OutputPort<Stamp<NMpcParameter>> OutputNMpcParameter = new OutputPort<Stamp<NMpcParameter>>();

        public NMpcParameterSetter()
        {
            // PredictStep through DecentDistance are required and cast directly in OnEnable; the
            // last four are optional and get defaults there.
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "PredictStep", PropertyType = typeof(int), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "DeltaTime", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "PositionWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "AngleWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "FinalPositionWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "FinalAngleWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "ControlWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "SigmaWight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "DeltaControlWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "AvoidWeight", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "DecentDistance", PropertyType = typeof(double), Required = true });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "SimCarLength", PropertyType = typeof(double), Required = false });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "TargetSpeedRatio", PropertyType = typeof(double), Required = false });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = LeftBoundaryName, PropertyType = typeof(double), Required = false });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = RightBoundaryName, PropertyType = typeof(double), Required = false });
        }


        protected override void OnEnable()
        {
            var predictStep = (int)GetProperty("PredictStep");
            var deltaTime = (double)GetProperty("DeltaTime");

            var positionWeight = (double)GetProperty("PositionWeight");
            var finalPositionWeight = (double)GetProperty("FinalPositionWeight");

            var angleWeight = (double)GetProperty("AngleWeight");
            var finalAngleWeight = (double)GetProperty("FinalAngleWeight");

            var controlWeight = (double)GetProperty("ControlWeight");
            var sigmaWeight = (double)GetProperty("SigmaWight");
            var deltaControlWeight = (double)GetProperty("DeltaControlWeight");

            var avoidWeight = (double)GetProperty("AvoidWeight");

            var decentDistance = (double)GetProperty("DecentDistance");
            // A missing or non-double property yields null from the as-cast, so the fallback
            // applies: 0.6 for car length and 0.5 for the speed ratio.
            var carLength = GetProperty("SimCarLength") as double? ?? 0.6;
            var speedRatio = GetProperty("TargetSpeedRatio") as double? ?? 0.5;


            // Boundary priority, lowest to highest: the default of 2, then the runtime property,
            // then the stored user data.
            double leftBoundary = 2, rightBoundary = 2;
            var left = GetProperty(LeftBoundaryName);
            var right = GetProperty(RightBoundaryName);

            if (left != null)
            {
                leftBoundary = (double)left;
            }

            if (right != null)
            {
                rightBoundary = (double)right;
            }

            // If no left boundary is stored yet, the current value is saved, so the next enable
            // reads it back from user data.
            var data = UserDataManager.Instance.UserData.GetUserData(LeftBoundaryName);
            if (data != null)
            {
                leftBoundary = (double)data;
            }
            else
            {
                UserDataManager.Instance.UserData.SetUserData(LeftBoundaryName, leftBoundary);
                UserDataManager.Instance.UserData.SaveUserData();
            }

            // The right boundary follows the same rule: a stored value wins, otherwise the current
            // value is saved.
            var data2 = UserDataManager.Instance.UserData.GetUserData(RightBoundaryName);
            if (data2 != null)
            {
                rightBoundary = (double)data2;
            }
            else
            {
                UserDataManager.Instance.UserData.SetUserData(RightBoundaryName, rightBoundary);
                UserDataManager.Instance.UserData.SaveUserData();
            }

            // MaxChassisVelocity and MaxSteer are left unset here; they are filled in when
            // differential or Ackermann chassis parameters arrive.
            _nMpcParameter = new NMpcParameter()
            {
                T = predictStep,
                DT = deltaTime,
                PosWeight = positionWeight,
                FinalPosWeight = finalPositionWeight,
                AngleWeight = angleWeight,
                FinalAngleWeight = finalAngleWeight,
                ControlWeight = controlWeight,
                DeltaControlWeight = deltaControlWeight,
                AvoidWeight = avoidWeight,
                SigmaWeight = sigmaWeight,
                L = carLength,
                TargetSpeedRatio = speedRatio,
                StartDecentDistance = decentDistance,
                LeftBoundary = leftBoundary,
                RightBoundary = rightBoundary,
            };
        }

        /// <summary>
        /// Each call waits on all six inputs and handles only the first one ready. Every branch
        /// except a trigger or an unchanged speed ratio changes _nMpcParameter and republishes it.
        /// </summary>
        public async override Task ExecuteAsync(CancellationToken token)
        {
            var recQueryTask = InputQueryParamTrigger.WaitToReadAsync(token);
            var recLeftBoundaryTask = InputLeftBoundary.WaitToReadAsync(token);
            var recRightBoundaryTask = InputRightBoundary.WaitToReadAsync(token);
            var recDifferenceParametersTask = InputDifferenceParameters.WaitToReadAsync(token);
            var recAckermanParametersTask = InputAckermanParameters.WaitToReadAsync(token);
            var recTargetSpeedRatioTask = InputTargetSpeedRatio.WaitToReadAsync(token);

            var task = await Task.WhenAny(recQueryTask, recLeftBoundaryTask, recRightBoundaryTask, recDifferenceParametersTask,
                recAckermanParametersTask, recTargetSpeedRatioTask);

            if (task == recQueryTask)
            {
                await InputQueryParamTrigger.ReadAsync(token);
                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);
            }
            else if (task == recLeftBoundaryTask)
            {
                var leftBoundaryTask = await InputLeftBoundary.ReadAsync(token);
                // A new left boundary is published at once and saved to user data, so it overrides
                // the property after a restart.
                _nMpcParameter.LeftBoundary = leftBoundaryTask.Data;
                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);

                UserDataManager.Instance.UserData.SetUserData(LeftBoundaryName, _nMpcParameter.LeftBoundary);
                UserDataManager.Instance.UserData.SaveUserData();

                TestKit.Logger.Trace($"设置左边界:{_nMpcParameter.LeftBoundary}");
            }
            else if (task == recRightBoundaryTask)
            {
                var rightBoundaryTask = await InputRightBoundary.ReadAsync(token);
                // A new right boundary is published at once and saved to user data, so it
                // overrides the property after a restart.
                _nMpcParameter.RightBoundary = rightBoundaryTask.Data;
                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);

                UserDataManager.Instance.UserData.SetUserData(RightBoundaryName, _nMpcParameter.RightBoundary);
                UserDataManager.Instance.UserData.SaveUserData();

                TestKit.Logger.Trace($"设置右边界:{_nMpcParameter.RightBoundary}");
            }
            else if (task == recDifferenceParametersTask)
            {
                var para = await InputDifferenceParameters.ReadAsync(token);
                // For a differential chassis, the distance is the turning radius at full linear
                // and angular speed. The steer limit is the Ackermann angle for that radius with
                // wheelbase L; for example, L=0.6, v=1.0, w=0.5 gives a radius of 2.0 and
                // atan(0.3) ≈ 0.29 rad.
                var distance = para.Data.MaxLinearVelocity / para.Data.MaxAngularVelocity;
                var maxSteer = Math.Atan(_nMpcParameter.L / distance);

                _nMpcParameter.MaxChassisVelocity = para.Data.MaxLinearVelocity;
                _nMpcParameter.MaxSteer = maxSteer;

                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);
            }
            else if (task == recAckermanParametersTask)
            {
                var para = await InputAckermanParameters.ReadAsync(token);
                _nMpcParameter.MaxChassisVelocity = para.Data.MaxSpeed;
                _nMpcParameter.MaxSteer = para.Data.MaxSteer;
                // Ackermann parameters also replace the car length L, overriding SimCarLength or
                // its 0.6 default.
                _nMpcParameter.L = para.Data.RobotLength;
                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);
            }
            else if (task == recTargetSpeedRatioTask)
            {
                var para = await InputTargetSpeedRatio.ReadAsync(token);
                // Changes smaller than 0.01 are ignored to avoid republishing; for example, 0.5 to
                // 0.505 is dropped, while 0.5 to 0.52 is stored and published.
                if (Math.Abs(para.Data - _nMpcParameter.TargetSpeedRatio) < 0.01)
                {
                    return;
                }

                _nMpcParameter.TargetSpeedRatio = para.Data;
                await OutputNMpcParameter.WriteAsync(StampFactory.Make(_nMpcParameter), token);
            }
        }
    }
}
