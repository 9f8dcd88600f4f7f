/*
 * Shared JSON settings: property names match case-insensitively, fields are included, and null
 * values are left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static string ToJson(object? value)
        {
            // Serializes by the runtime type, so members of derived types are written; a null
            // value gives "null".
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);
        }

        public static T ToObject<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }
}
