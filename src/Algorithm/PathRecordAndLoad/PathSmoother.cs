/*
 * Reads one path per call, slides a window over it, and writes a new path built from the middle
 * points of windows that fit a local circle. For each window a RANSAC circle fit is tried. If it
 * succeeds, the middle point is kept only when its distance from the circle centre is within 0.1
 * of the window's mean distance. If it fails, the middle point is kept unchecked. Points near
 * either end never become a window's middle, so they never reach the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Tools.TrackTestModule;
using Norvilin.Robobase.Geometry;
using TestKit;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad {
    [Serializable]
    public class PathSmoother : BaseComponent {
        public InputPort<Stamp<Pose2D[]>> InputPath = new InputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPath = new OutputPort<Stamp<Pose2D[]>>();

        /// <summary>
        ///     某滤波窗口大小对输入点进行去噪
        /// </summary>
        private int _windowSize = 5;

        public PathSmoother() {
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "WindowSize",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable() {
            // Needs a positive value: each window must contain the middle index _windowSize / 2.
            _windowSize = (int) (GetProperty("WindowSize"));
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken) {
            var inputPath = (await InputPath.ReadAsync(cancellationToken)).Data;

            List<Pose2D> outputPath = new List<Pose2D>();
            // Windows overlap and step by one point, so only each window's middle point is judged
            // and added, once at most. For example, 10 points with a window of 5 give 6 windows, i =
            // 0..5.
            for (int i = 0; i <= inputPath.Length - _windowSize; i++) {
                Pose2D[] range = inputPath.Skip(i).Take(_windowSize).ToArray();

                if (PathKit2DExtension.RansacCircleRegression(range, out Pose2D center, out double radius, 10, 0.1)) {
                    // Distance of each window point from the fitted centre; for points lying on a
                    // circle of radius 2, these all come out near 2.
                    double[] residuals = range.Select(p => {
                        double dx = p.Position.X - center.Position.X;
                        double dy = p.Position.Y - center.Position.Y;
                        return Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
                    }).ToArray();
                    
                    double meanRadius = residuals.Average();
                    double stdDev = Math.Sqrt(residuals.Average(d => Math.Pow(d - meanRadius, 2)));
                    
                    // For an even window, the later of the two middle points is taken: a window of
                    // 4 gives index 2.
                    int j = _windowSize / 2;
                    {
                        // The tolerance is absolute, in the path's distance units: with a mean
                        // distance of 1.00, a residual of 1.08 is kept and one of 1.12 is logged
                        // and dropped.
                        if (Math.Abs(residuals[j] - meanRadius) <= 0.1) {
                            outputPath.Add(range[j]);
                        }
                        else {
                            Logger.Warn($"PathSmoother: Discard point {range[j]}");
                        }
                    }
                }
                else
                    outputPath.Add(range[_windowSize / 2]);
            }
            
            // One output path per input, written even when it is empty.
            await OutputPath.WriteAsync(StampFactory.Make(outputPath.ToArray()), cancellationToken);
        }
    }
}
