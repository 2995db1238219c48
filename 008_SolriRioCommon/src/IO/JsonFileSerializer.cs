/*
 * Reads and writes one object as JSON at a file path with System.Text.Json, passing both
 * operations through one per-instance lock so calls on the same serializer instance do not
 * overlap.
 */
using System.IO;
using System.Text.Json;

namespace SolriRio.Common.IO
{
    public sealed class JsonFileSerializer : IFileSerializer
    {
        private readonly object _fileLock = new object();

        public T Deserialize<T>(string filePath) where T : new()
        {
            lock (_fileLock) // Ensure thread safety during file read
            {
                using var stream = File.OpenRead(filePath);
                return JsonSerializer.Deserialize<T>(stream);
            }
        }

        public bool Serialize<T>(string filePath, T serializedObject) where T : new()
        {
            lock (_fileLock) // Ensure thread safety during file write
            {
                // FileMode.Create truncates an existing file, so earlier content is replaced
                // rather than appended to.
                using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                JsonSerializer.Serialize(stream, serializedObject);
                return true;
            }
        }
    }
}
