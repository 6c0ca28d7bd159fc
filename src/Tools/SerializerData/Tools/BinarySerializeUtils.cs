/*
 * Thin wrappers over one shared BinaryFormatter that turn an object graph into a byte array and
 * back. The generic Deserialize casts its result and throws InvalidCastException on a type
 * mismatch; serialized types must be marked Serializable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Norvilin.Robobase.Component.Tools.SerializerData.Tools
{
    public static class BinarySerializeUtils
    {
        private static readonly BinaryFormatter Formatter = new BinaryFormatter();

        public static byte[] Serialize(object data)
        {
            using var stream = new MemoryStream();
            Formatter.Serialize(stream, data);
            return stream.ToArray();
        }

        public static object Deserialize(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            return Formatter.Deserialize(stream);
        }

        public static T Deserialize<T>(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            return (T) Formatter.Deserialize(stream);
        }
    }
}
