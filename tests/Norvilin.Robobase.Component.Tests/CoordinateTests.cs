/*
 * Checks coordinate components in a graph and the Frenet path helper directly. The graph test
 * sends one pose through ENU and WGS84 conversions and back, then through two local-to-global
 * transforms, and compares the recorded outputs with hand-computed values. The Frenet test checks
 * conversions both ways, distances and a side-offset path on a three-point polyline.
 */
using Newtonsoft.Json;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Geometry;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class CoordinateTests
    {
        private const string Ns = "Norvilin.Robobase.Component.";

        [Fact]
        public async Task PoseGoesThroughEnuAndWgs84AndBackIntoGlobalFrames()
        {
            using var harness = new GraphHarness();
            // A pose at x 5, y -3 with direction 0.2 radians.
            harness.WriteLines("poses.jsonl", new Pose2D(5, -3, 0.2));
            var folder = JsonConvert.SerializeObject(harness.Folder);
            const string refer = """{ "Latitude": 31.2304, "Longitude": 121.4737, "Altitude": 4.0 }""";
            // Local version of the loader or recorder entry, with the type name relative to
            // Tools.Channel.
            string Io(string id, string type, string file) =>
                $$"""{ "id": "{{id}}", "type": "{{Ns}}Tools.Channel.{{type}}", "properties": { "Directory": {{folder}}, "FileName": "{{file}}" } }""";
            // Both convertors share one reference point, so WGS84 to ENU undoes ENU to WGS84. The
            // yaw goes around the WGS84 leg on its own connection, and toPose's output fans out to
            // two transforms.
            var graph = $$"""
                { "components": [
                    {{Io("wgs84", "ChannelJsonRecorder<" + Ns + "Driver.Rtk.DataType.Wgs84>", "wgs84.jsonl")}},
                    {{Io("global", "ChannelJsonRecorder<Norvilin.Robobase.Geometry.Pose2D>", "global.jsonl")}},
                    {{Io("fixed", "ChannelJsonRecorder<Norvilin.Robobase.Geometry.Pose2D>", "fixed.jsonl")}},
                    { "id": "toEnuYaw", "type": "{{Ns}}Coordinate.Pose2DToEnuYawConvertor", "properties": { "DiffYaw": 0.1 } },
                    { "id": "toWgs84", "type": "{{Ns}}Coordinate.EnuToWgs84Convertor", "properties": { "Wgs84Refer": {{refer}} } },
                    { "id": "toEnu", "type": "{{Ns}}Coordinate.Wgs84ToEnuConvertor", "properties": { "Wgs84Refer": {{refer}} } },
                    { "id": "toPose", "type": "{{Ns}}Coordinate.EnuYawToPose2DConvertor" },
                    { "id": "toGlobal", "type": "{{Ns}}Coordinate.LocalToGlobalTransformer",
                      "properties": { "LocalX": 1.0, "LocalY": 2.0, "LocalTheta": 1.5707963267948966 } },
                    { "id": "toFixed", "type": "{{Ns}}Coordinate.FixLocalToGlobalTransformer",
                      "properties": { "LocalX": 1.0, "LocalY": 0.0, "LocalTheta": 0.0 } },
                    {{Io("poses", "ChannelJsonLoader<Norvilin.Robobase.Geometry.Pose2D>", "poses.jsonl")}} ],
                  "connections": [
                    [ "poses.Output", "toEnuYaw.InputPose2D" ], [ "toEnuYaw.OutputEnu", "toWgs84.InputEnu" ],
                    [ "toWgs84.OutputWgs84", "wgs84.Input" ], [ "wgs84.Output", "toEnu.InputWgs84" ],
                    [ "toEnu.OutputEnu", "toPose.InputEnu" ], [ "toEnuYaw.OutputYaw", "toPose.InputYaw" ],
                    [ "toPose.OutputPose2D", "toGlobal.InputTransPose" ], [ "toPose.OutputPose2D", "toFixed.InputPose2D" ],
                    [ "toGlobal.OutputTransPose", "global.Input" ], [ "toFixed.OutputPose2D", "fixed.Input" ] ] }
                """;
            await harness.RunAsync(graph, () => harness.ReadLines("global.jsonl").Length == 1 && harness.ReadLines("fixed.jsonl").Length == 1);

            var wgs84 = harness.ReadLines("wgs84.jsonl").Single();
            // Pose x 5 shows up as a northward shift of 5 m over the 6378137 m radius, converted
            // to degrees and added to the reference latitude.
            Assert.Equal(31.2304 + 5 / 6378137.0 * 180 / Math.PI, (double)wgs84["Latitude"], 9);
            Assert.Equal(4.0, (double)wgs84["Altitude"], 9);
            var global = harness.ReadLines("global.jsonl").Single().ToObject<Pose2D>();
            // Rotating (5, -3) by π/2 gives (3, 5), and adding the local offset (1, 2) gives (4,
            // 7).
            Assert.Equal(4, global.Position.X, 3);
            Assert.Equal(7, global.Position.Y, 3);
            // The pose reaching the transform has direction 0.1, the original 0.2 less DiffYaw
            // 0.1, and the π/2 rotation adds to it.
            Assert.Equal(Math.PI / 2 + 0.1, global.Direction, 6);
            var fixedPose = harness.ReadLines("fixed.jsonl").Single().ToObject<Pose2D>();
            // Here the incoming pose is the frame: the offset (1, 0) is rotated by its direction
            // 0.1 and added to (5, -3).
            Assert.Equal(5 + Math.Cos(0.1), fixedPose.Position.X, 3);
            Assert.Equal(-3 + Math.Sin(0.1), fixedPose.Position.Y, 3);
        }

        [Fact]
        public void FrenetIndexOffsetAndDistanceFollowThePath()
        {
            // Two segments, (0,0)→(3,4) of length 5 and (3,4)→(3,10) of length 6, so the track is
            // 11 long.
            var path = new[] { new Pose2D(0, 0), new Pose2D(3, 4), new Pose2D(3, 10) };
            var frenet = new FrenetBase(path);

            // (2, 6) is closest to (3, 6) on the second segment, 2 of its 6 units along. Its s is
            // therefore the fractional point index 1 + 2/6, not a distance, and d is 1 to the left
            // of travel.
            Assert.True(frenet.CartesianToFrenet(new Pose2D(2, 6), out var sd));
            Assert.Equal(1 + 2 / 6.0, sd.Position.X, 5);
            Assert.Equal(1, sd.Position.Y, 5);
            Assert.True(frenet.FrenetToCartesian(sd, out var back));
            Assert.Equal(2, back.Position.X, 4);
            Assert.Equal(6, back.Position.Y, 4);
            // s 2.5 lies past the last point index 2, so conversion fails.
            Assert.False(frenet.FrenetToCartesian(new Pose2D(2.5, 0), out _));

            // Index 1.5 is 5 along the first segment plus half of the second, 3, giving 8.
            Assert.Equal(8, frenet.GetDistance(1.5), 5);
            Assert.Equal(11, frenet.TrackLength, 5);
            // Index 0.4 is distance 2. Adding 6 gives 8, which maps back to index 1.5.
            Assert.True(frenet.GetFrenetIndexByDistance(0.4, 6, out var end));
            Assert.Equal(1.5, end, 5);
            // A distance past the end clamps to the last index 2 and still returns true.
            Assert.True(frenet.GetFrenetIndexByDistance(0.4, 50, out end));
            Assert.Equal(2, end);

            // Each point moves 1 to the left of its segment. The first point uses direction (0.6,
            // 0.8) and becomes (-0.8, 0.6), while the later two take the vertical second segment
            // and move to x 2.
            var biased = FrenetBaseUtils.GenerateBiasedPath(path, 1);
            Assert.Equal(new[] { (-0.8f, 0.6f), (2f, 4f), (2f, 10f) },
                biased.Select(p => ((float)Math.Round(p.Position.X, 4), (float)Math.Round(p.Position.Y, 4))));
        }
    }
}
