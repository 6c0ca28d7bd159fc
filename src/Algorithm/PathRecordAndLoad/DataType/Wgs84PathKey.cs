/*
 * Holds a path as WGS84 points, a separate yaw array and key-point indices. The arrays are stored
 * as given, and nothing here checks that Path and Yaw have the same length.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    public class Wgs84PathKey {
        public Wgs84[] Path;
        public double[] Yaw;
        public int[] KeyIndex;

        public Wgs84PathKey(Wgs84[] path, double[] yaw, int[] keyIndex) {
            Path = path;
            Yaw = yaw;
            KeyIndex = keyIndex;
        }
    }
}
