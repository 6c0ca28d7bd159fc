/*
 * Gives a PathKeyPoints value a name; equality and hashing combine the name with the path's own
 * equality and hashing.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    [Serializable]
    public class TrackPath {
        public string Name;
        public PathKeyPoints PathKey;

        public TrackPath(string name, PathKeyPoints pathKey) {
            Name = name;
            PathKey = pathKey;
        }
        
        /// <summary>
        /// Leaves Name and PathKey null, while Equals reads PathKey and GetHashCode reads both.
        /// </summary>
        public TrackPath() {}
        
        public override string ToString() {
            return $"Name: {Name}, PathKey: {PathKey}";
        }
        
        public override bool Equals(object obj) {
            // Uses PathKeyPoints equality, so it compares the poses, the key indices and the flag.
            return obj is TrackPath other && Name == other.Name && PathKey.Equals(other.PathKey);
        }

        public override int GetHashCode() {
            // Equal tracks have the same name and equal PathKeyPoints, and so the same hash.
            return Name.GetHashCode() ^ PathKey.GetHashCode();
        }
    }
}
