/*
 * Hands out a stored global path one key segment at a time, publishing the next key index with
 * each segment. Each ExecuteAsync call services whichever input is ready first. A new global path
 * restarts at segment 0, and a reset drops the path. An externally supplied local path is
 * forwarded unchanged, reported with key index 1, and replaces the stored global path. So continue
 * triggers do nothing until a new global path arrives.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.PathManager
{
    [Serializable]
    public class GlobalPathDistributor : BaseComponent
    {
        public InputPort<Stamp<PathKeyPoints>> InputGlobalPath = new InputPort<Stamp<PathKeyPoints>>();
        public InputPort<Stamp<Pose2D[]>> InputLocalPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<Trigger>> InputResetTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<Trigger>> InputContinueTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<int>> OutputNextKeyPointIndex = new OutputPort<Stamp<int>>();
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPath = new OutputPort<Stamp<Pose2D[]>>();

        /// <summary>
        /// Index into KeyIndex of the start of the next segment to send; after a send it points at
        /// that segment's end key.
        /// </summary>
        private int _currentKeyPointIndex;
        private PathKeyPoints _pathKeyPoints;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recGlobalPathTask = this.InputGlobalPath.WaitToReadAsync(token);
            var recFinishTriggerTask = this.InputResetTrigger.WaitToReadAsync(token);
            var recContinueTriggerTask = this.InputContinueTrigger.WaitToReadAsync(token);
            var recLocalPathTask = InputLocalPath.WaitToReadAsync(token);
            var finish = await Task.WhenAny(recGlobalPathTask, recFinishTriggerTask, recContinueTriggerTask, recLocalPathTask);

            if (finish == recGlobalPathTask)
            {
                var pathData = await this.InputGlobalPath.ReadAsync(token);
                this._pathKeyPoints = pathData.Data;
                this._currentKeyPointIndex = 0;
            }
            else if (finish == recFinishTriggerTask)
            {
                await this.InputResetTrigger.ReadAsync(token);
                this._currentKeyPointIndex = 0;
                this._pathKeyPoints = null;
            }
            else if (finish == recLocalPathTask)
            {
                var data = (await InputLocalPath.ReadAsync(token)).Data;
                await this.OutputLocalPath.WriteAsync(StampFactory.Make(data), token);
                // Key index 1 goes out with every forwarded local path, whatever its length.
                await this.OutputNextKeyPointIndex.WriteAsync(StampFactory.Make(1), token);
                _pathKeyPoints = null;
                _currentKeyPointIndex = 0;
            }
            else if (finish == recContinueTriggerTask)
            {
                await this.InputContinueTrigger.ReadAsync(token);
                if (this._pathKeyPoints == null)
                {
                    return;
                }
                // Past the last segment an open path ignores further continue triggers, while a
                // closed path wraps back to segment 0.
                if (this._currentKeyPointIndex >= this._pathKeyPoints.KeyIndex.Length - 1)
                {
                    if (!this._pathKeyPoints.isClosePath)
                    {
                        return;
                    }
                    this._currentKeyPointIndex = 0;
                }
                var keyArray = this._pathKeyPoints.KeyIndex;
                // Both ends are included. Key indices 0, 20, 45 give 21 points (path 0..20) for
                // the first segment and 26 (20..45) for the second, so neighbouring segments share
                // their boundary point.
                var takeNum = keyArray[this._currentKeyPointIndex + 1] - keyArray[this._currentKeyPointIndex] + 1;
                var localPath = this._pathKeyPoints.Path.Skip(this._pathKeyPoints.KeyIndex[this._currentKeyPointIndex]).Take(takeNum).ToArray();
                await this.OutputLocalPath.WriteAsync(StampFactory.Make(localPath), token);
                this._currentKeyPointIndex++;
                // Published after the increment, so the value is the key index that ends the
                // segment just sent.
                await this.OutputNextKeyPointIndex.WriteAsync(StampFactory.Make(this._currentKeyPointIndex),token);
            }
        }
    }
}
