/*
 * Caches recorded track paths by name and republishes one when its name is requested. Each pass
 * handles whichever input is ready: a track path is stored under its name, and a name request
 * emits the stored poses followed by the name itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.HandCart {
    [Serializable]
    public class TrackPathBuffer : BaseComponent {
        public InputPort<Stamp<Algorithm.PathRecordAndLoad.DataType.TrackPath>> InputTrackPath = new InputPort<Stamp<Algorithm.PathRecordAndLoad.DataType.TrackPath>>();
        public InputPort<Stamp<string>> InputPathName = new InputPort<Stamp<string>>();
        public OutputPort<Stamp<Pose2D[]>> OutputGlobalPath = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<string>> OutputPathName = new OutputPort<Stamp<string>>();

        /// <summary>
        /// Name-to-path store kept for the component's lifetime; entries are only added or
        /// replaced, never removed.
        /// </summary>
        private Dictionary<string, Pose2D[]> _trackBuffer = new Dictionary<string, Pose2D[]>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken) {
            Task<bool> recTrackPath = InputTrackPath.WaitToReadAsync(cancellationToken);
            Task<bool> recPathName = InputPathName.WaitToReadAsync(cancellationToken);
            // If both inputs are ready, WhenAny returns the track path first because it is listed
            // first, so a path and its request arriving together still resolve.
            Task task = await Task.WhenAny(recTrackPath, recPathName);
            if (task == recTrackPath) {
                Stamp<Algorithm.PathRecordAndLoad.DataType.TrackPath> trackPath = await InputTrackPath.ReadAsync(cancellationToken);

                var path = trackPath.Data.PathKey.Path;
                var name = trackPath.Data.Name;

                // Indexer assignment replaces an earlier path with the same name, where Add would
                // throw.
                _trackBuffer[name] = path;

            } else if (task == recPathName) {
                Stamp<string> pathName = await InputPathName.ReadAsync(cancellationToken);
                // An unknown name produces no output on either port.
                if (_trackBuffer.TryGetValue(pathName.Data, out var trackPath)) {
                    await OutputGlobalPath.WriteAsync(StampFactory.Make(trackPath), cancellationToken);
                    // The request stamp is forwarded exactly as received rather than rebuilt.
                    await OutputPathName.WriteAsync(pathName, cancellationToken);
                }
            }
        }
    }
}
