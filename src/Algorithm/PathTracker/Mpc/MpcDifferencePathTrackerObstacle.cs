/*
 * Follows a target path with an obstacle-aware model predictive controller, driving a differential
 * chassis through an Ackermann model. The path, track index, tracking on/off, chassis limits,
 * speed ratio and obstacle maps arrive on separate ports and only update shared state. A pose
 * message triggers a solve, but only when tracking is on, a path exists and the index is not
 * negative. Each solve samples reference poses from the index, gets passable areas from the grid
 * detector, publishes their boundaries, runs the optimiser warm-started with the previous result,
 * and sends the first step as a differential motion. Near the path end speed is reduced, and at
 * the end an arrive trigger and a zero motion are sent and tracking stops.
 */
using System;
using Norvilin.Robobase.Geometry;
using System.Linq;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Algorithm.GridMap;
using System.Threading;
using System.Threading.Channels;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc
{
  /// <summary>
  /// 差速底盘局部路径规划Mpc后端
  /// </summary>
  [Serializable]
  public class MpcDifferencePathTrackerObstacle : BaseComponent
  {
    private MpcMotionControlObstacle                  _mpcMotionControlObstacle;
    private MpcParameter                              _mpcParameter;
    private MpcAckermanModel                          _ackermanModel;
    /// <summary>
    /// Distances along the path at which reference poses are sampled; rebuilt for every handled
    /// pose from the current speed limit.
    /// </summary>
    private double[]                                  _targetDistance;
    /// <summary>
    /// Negative means no usable index; poses are ignored until a non-negative one arrives while
    /// tracking.
    /// </summary>
    private double                                    _trackIndex = -1;
    /// <summary>
    /// Warm-start guess for the optimiser, replaced by each successful result and reset to the
    /// default guess when tracking stops; its average speed also decides arrival.
    /// </summary>
    private RobotAckermanMotion[]                     _guessMotions;
    private GridPassAreaDetector                      _gridPassAreaDetector;
    private bool                                      _isTracking;    
    private FrenetBase                                _frenetBase;

    public InputPort<Stamp<bool>>                               InputTrackSignal             = new InputPort<Stamp<bool>>();
    public InputPort<Stamp<Pose2D[]>>                           InputTargetPath              = new InputPort<Stamp<Pose2D[]>>();
    public InputPort<Stamp<double>>                             InputTrackIndex              = new InputPort<Stamp<double>>();
    public InputPort<Stamp<RobotDifferenceParameters>>          InputDifferenceParameters    = new InputPort<Stamp<RobotDifferenceParameters>>();
    public InputPort<Stamp<Pose2D>>                             InputCurPose                 = new InputPort<Stamp<Pose2D>>();
    public InputPort<Stamp<double>>                             InputTargetSpeedRatio        = new InputPort<Stamp<double>>();
    public InputPort<Stamp<GridMap2D>>                          InputObstacleMap             = new InputPort<Stamp<GridMap2D>>();

    public OutputPort<Stamp<RobotDifferenceMotion>>             OutputRobotMotion            = new OutputPort<Stamp<RobotDifferenceMotion>>();
    public OutputPort<Stamp<Pose2D[]>>                          OutputEstimatePoses          = new OutputPort<Stamp<Pose2D[]>>();
    public OutputPort<Stamp<Pose2D[]>>                          OutputReferencePoses         = new OutputPort<Stamp<Pose2D[]>>();
    public OutputPort<Stamp<Trigger>>                           OutputArriveTrigger          = new OutputPort<Stamp<Trigger>>();
    public OutputPort<Stamp<Pose2D[]>>                          OutputLeftBoundary           = new OutputPort<Stamp<Pose2D[]>>();
    public OutputPort<Stamp<Pose2D[]>>                          OutputRightBoundary          = new OutputPort<Stamp<Pose2D[]>>();

    public MpcDifferencePathTrackerObstacle()
    {
      Constraints.Add(new Constraint
                      {
                                Type =ConstraintType.MustHave,PropertyName = "PredictStep",PropertyType = typeof (int),Required =  true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "DeltaTime", PropertyType = typeof(double), Required = true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "PositionWeight", PropertyType = typeof(double), Required =  true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "ControlWeight", PropertyType = typeof(double), Required = true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "DeltaControlWeight", PropertyType = typeof(double), Required =  true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "AngleWeight", PropertyType = typeof(double), Required = true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "SigmaWight", PropertyType = typeof(double), Required = true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "SimCarLength", PropertyType = typeof(double), Required =  true
                      });
      Constraints.Add(new Constraint
                      {
                                Type = ConstraintType.MustHave, PropertyName = "DecentDistance", PropertyType = typeof(double), Required = true
                      });
      Constraints.Add(new Constraint
      {
        Type = ConstraintType.MustHave,PropertyName = "TargetSpeedRatio",PropertyType = typeof(double),Required = false
      });

    }

    protected override void OnEnable()
    {
      // Unboxing casts need the stored value to be exactly int or double; a property saved as
      // another numeric type throws here.
      int _predictStep =  (int)GetProperty("PredictStep")!;
      double deltaTime = (double)GetProperty("DeltaTime")!;
      double positionWeight = (double)GetProperty("PositionWeight")!;
      double angleWeight = (double) GetProperty("AngleWeight")!;
      double colWeight = (double)GetProperty("SigmaWight")!;
      double controlWeight= (double)GetProperty("ControlWeight")!;
      double deltaControlWeight = (double) GetProperty("DeltaControlWeight")!;
      double wheelBase = (double) GetProperty("SimCarLength")!;
      double decentDistance = (double) GetProperty("DecentDistance")!;
      // The as-cast yields null when the property is missing or is not a boxed double, so 0.5 is
      // used in either case.
      double targetRatio = (GetProperty("TargetSpeedRatio") as double?) ?? 0.5;
      // The detector's sizes are fixed here and not read from properties.
      _gridPassAreaDetector = new GridPassAreaDetector(3.5, 3.5, 0.62, 0.6);

      // Weights are set first and then the horizon, slow-down distance and speed ratio. The
      // controller and the two arrays below use this parameter object, and the arrays read T and
      // MaxTargetSpeed from it.
      _mpcParameter = MpcParamFactory.MakeByWeight(positionWeight, angleWeight, controlWeight, deltaControlWeight, colWeight);
      _mpcParameter.SetParameters(_predictStep,decentDistance,targetRatio);
      _ackermanModel = new MpcAckermanModel(deltaTime,wheelBase);
      _mpcMotionControlObstacle = new MpcMotionControlObstacle(_mpcParameter,_ackermanModel);
      _targetDistance=MpcUtils.GetTargetDistanceArray(_mpcParameter.T,_mpcParameter.MaxTargetSpeed,_ackermanModel.DeltaTime);
      _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
      // One wait per port; only the first ready port is read in this call and the others stay
      // unread.
      var recTrackSignal = InputTrackSignal.WaitToReadAsync(token);
      var recTargetPath = InputTargetPath.WaitToReadAsync(token);
      var recTargetIndex = InputTrackIndex.WaitToReadAsync(token);
      var recRobotDifferenceParameters = InputDifferenceParameters.WaitToReadAsync(token);
      var recCurPose = InputCurPose.WaitToReadAsync(token);
      var recTargetSpeedRatio = InputTargetSpeedRatio.WaitToReadAsync(token);
      var recObstacleMap = InputObstacleMap.WaitToReadAsync(token);
      var endTask = await Task.WhenAny(recTrackSignal, recTargetPath, recTargetIndex, recRobotDifferenceParameters, recCurPose, recTargetSpeedRatio, recObstacleMap);

      if (endTask == recTrackSignal)
      {
        var trackSignalStamp = await InputTrackSignal.ReadAsync(token);
        _isTracking = trackSignalStamp.Data;
        // Stopping clears the path, the index and the warm start and restores full-speed sample
        // distances. A new run therefore needs a path and a fresh index. A true signal changes
        // nothing else.
        if (!_isTracking)
        {
          _frenetBase = null;
          _trackIndex = -1;
          _targetDistance=MpcUtils.GetTargetDistanceArray(_mpcParameter.T,_mpcParameter.MaxTargetSpeed,_ackermanModel.DeltaTime);
          _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
        }
      }
      else if (endTask == recTargetPath)
      {
        var targetPath = await InputTargetPath.ReadAsync(token);
        // A new path keeps the current _trackIndex, which is then applied to this path.
        _frenetBase = new FrenetBase(targetPath.Data);
      }
      else if (endTask == recObstacleMap)
      {
        var targetStamp = await InputObstacleMap.ReadAsync(token);
        _gridPassAreaDetector.UpdateObstacles(targetStamp.Data);
      }
      else if (endTask == recTargetIndex)
      {
        var targetIndexStamp = await InputTrackIndex.ReadAsync(token);
        // Indices sent before tracking is on are dropped, so the signal must come before the
        // index.
        if (!_isTracking)
        {
          TestKit.Logger.Trace($"在非追踪状态下接收到了索引信息:{targetIndexStamp.Data}");
          return;
        }
        _trackIndex = targetIndexStamp.Data;
      }else if (endTask==recTargetSpeedRatio)
      {
        var stamp =await InputTargetSpeedRatio.ReadAsync(token);
        // The double ratio is stored as float, then the controller bounds are re-sent from
        // MaxTargetSpeed and MaxSteer.
        _mpcParameter.TargetSpeedRatio = Convert.ToSingle(stamp.Data);
        _mpcMotionControlObstacle.UpdateBoundary(_mpcParameter.MaxTargetSpeed,_mpcParameter.MaxSteer);
      }
      else if (endTask == recRobotDifferenceParameters)
      {
        var robotLimitParameter =(await InputDifferenceParameters.ReadAsync(token)).Data;
        // The linear/angular ratio is the chassis's smallest turning radius, and the steer angle
        // that gives that radius on the model's wheelbase becomes the limit. Example: 1.0 linear
        // and 2.0 angular give r = 0.5, and with CarLength 0.5 the limit is atan(1) ≈ 0.785 rad. A
        // zero angular limit with a positive linear limit makes r infinite in float arithmetic, so
        // the limit becomes 0.
        float r = robotLimitParameter.MaxLinearVelocity/robotLimitParameter.MaxAngularVelocity;
        double maxSteer = Math.Atan(_ackermanModel.CarLength / r);
        _mpcParameter.MaxChassisVelocity = robotLimitParameter.MaxLinearVelocity ;
        _mpcParameter.MaxSteer = maxSteer ;

        //将Ackerman模型约束使用于差速模型
        _mpcMotionControlObstacle.UpdateBoundary(_mpcParameter.MaxTargetSpeed,_mpcParameter.MaxSteer);
      }
      else if (endTask == recCurPose)
      {
        var poseStamp = await InputCurPose.ReadAsync(token);
        var curPose = poseStamp.Data;
        
        // The pose was already read, so poses skipped here are discarded.
        if (!_isTracking||_frenetBase==null||_trackIndex<0)
        {
            return;
        }

        double distance2End = _frenetBase.GetDistanceToEnd(_trackIndex);
        // Inside the slow-down distance the sample distances and the speed bound are both scaled
        // by the same ratio, so the reference and the speed limit stay matched.
        if (distance2End < _mpcParameter.StartDecentDistance)
        {
          double averageSpeed =  MpcUtils.GetGuessMotionsAverageSpeed(_guessMotions);
          // Arrival needs two things: the robot is within 0.01 of the end, and the last planned
          // motions average under 0.1. A robot still moving fast near the end therefore keeps
          // being controlled.
          if (distance2End < 0.01 && averageSpeed < 0.1 )
          {
            TestKit.Logger.Trace("主动发出到达终点消息");
            // The arrive trigger is sent before the zero-speed command. Tracking then turns off
            // and the index is cleared, so later poses return early until tracking is signalled
            // again and a fresh index arrives.
            await OutputArriveTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
            await OutputRobotMotion.WriteAsync(
                    StampFactory.Make(new RobotDifferenceMotion(0, 0)), token);
            _isTracking = false;
            _trackIndex = -1;
            return;
          }
          double decentRatio = _mpcParameter.GetDecentRatio(distance2End);
          _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed* decentRatio, _ackermanModel.DeltaTime);
          _mpcMotionControlObstacle.UpdateBoundary(_mpcParameter.MaxTargetSpeed * decentRatio,_mpcParameter.MaxSteer);
        }
        else
        {
          // Outside the slow-down zone full speed is restored, undoing any earlier scaling.
          _targetDistance =MpcUtils.GetTargetDistanceArray(_mpcParameter.T,_mpcParameter.MaxTargetSpeed,_ackermanModel.DeltaTime);
          _mpcMotionControlObstacle.UpdateBoundary(_mpcParameter.MaxTargetSpeed,_mpcParameter.MaxSteer);
        }

        // Reference poses are taken from the path starting at _trackIndex, at the distances in
        // _targetDistance.
        _frenetBase.GetArrayByDistanceAndIndex(_trackIndex,_targetDistance,out Pose2D[] refPoseArray);
        var passAreas = _gridPassAreaDetector.DetectReferPathAreas(refPoseArray);
        // A count other than 21 is only traced; the solve still runs with whatever areas were
        // found.
        if (passAreas.Length!=21)
        {
          TestKit.Logger.Trace("通行区域数量不为21");
        }
        TestKit.Logger.Trace($"检测到通行区域数量:{passAreas.Length}");
        var leftBoundary = passAreas.Select(p => p.LeftBoundary).ToArray();
        var rightBoundary = passAreas.Select(p => p.RightBoundary).ToArray();

        // Boundaries are sent before the solve, so they are published even when it fails.
        await OutputLeftBoundary.WriteAsync(StampFactory.Make(leftBoundary), token);
        await OutputRightBoundary.WriteAsync(StampFactory.Make(rightBoundary), token);
        // On failure no motion or estimate is sent, _guessMotions keeps the earlier guess and
        // CleanCache is skipped.
        if (!_mpcMotionControlObstacle.Calculate(refPoseArray, curPose, _guessMotions,passAreas,
                                    out Pose2D[] estimatePoses, out RobotAckermanMotion[] resultMotions))
        {
          TestKit.Logger.Error($"MPC优化失败！");
          return;
        }
        // The full result seeds the next solve, and its average speed feeds the arrival check.
        _guessMotions = resultMotions;
        var resultDifferenceMotion =
                RobotDifferenceMotion.FromAckerman(resultMotions[0], _ackermanModel.CarLength);
        await OutputRobotMotion.WriteAsync(StampFactory.Make(resultDifferenceMotion), token);
        await OutputEstimatePoses.WriteAsync(StampFactory.Make(estimatePoses), token);
        InputCurPose.CleanCache();
      }
    }
    /// <summary>
    /// 速度比和曲率成一次函数关系
    /// 曲率为0返回最大1，曲率大于一定数值返回最小0.5
    /// </summary>
    /// <param name="curvature"></param>
    /// <returns>速度比例</returns>
    public static double GetSpeedRatio(double curvature)
    {
      // Example: curvature 0 gives 1.0556, clamped to 1; curvature 0.3 gives about 0.722;
      // curvature 0.6 gives about 0.389, clamped to 0.5.
      return MathExtend.Clamp(-1.1111 * Math.Abs(curvature) + 1.0556, 0.5, 1);
    }
  }
}
