/*
 * Shared Newtonsoft settings; TypeNameHandling.Auto writes $type only where the runtime type
 * differs from the declared type.
 */
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.JsonSerializer
{
    public static class JsonSerializerUtils
    {
        public static JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Auto
        };
    }
}
