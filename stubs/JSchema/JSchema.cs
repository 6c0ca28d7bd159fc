// Stand-in of Newtonsoft.Json.Schema's JSchema.Parse and JToken.IsValid: the schema is parsed and
// checked by NJsonSchema.
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    public class JSchema
    {
        private readonly NJsonSchema.JsonSchema _schema;

        private JSchema(NJsonSchema.JsonSchema schema) => _schema = schema;

        public static JSchema Parse(string json) => new JSchema(NJsonSchema.JsonSchema.FromJsonAsync(json).GetAwaiter().GetResult());

        internal bool Validate(JToken token) => _schema.Validate(token).Count == 0;
    }

    public static class SchemaExtensions
    {
        public static bool IsValid(this JToken token, JSchema schema) => schema.Validate(token);
    }
}
