/*
 * Thin generic wrappers over System.Text.Json that write a value to a stream and read one back
 * with default options.
 */
using System.IO;
using System.Text.Json;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class JsonHelpers
    {
        public static void SerializeIntoStream<T>(Stream stream, T value)
        {
            JsonSerializer.Serialize(stream, value);
        }

        public static T? DeserializeFromStream<T>(Stream stream)
        {
            return JsonSerializer.Deserialize<T>(stream);
        }
    }
}
