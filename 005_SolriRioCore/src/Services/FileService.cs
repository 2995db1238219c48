using System.Text.Json;
using SolriRio.Core.Contracts.Services;

namespace SolriRio.Core.Services;

/// <summary>
/// Each file holds one value as JSON, read and written whole; a missing file reads as the type's default.
/// </summary>
public sealed class FileService : IFileService
{
    public T Read<T>(string folderPath, string fileName)
    {
        string path = Path.Combine(folderPath, fileName);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))! : default!;
    }

    /// <summary>Creates the folder if needed and replaces the file.</summary>
    public void Save<T>(string folderPath, string fileName, T content)
    {
        Directory.CreateDirectory(folderPath);
        File.WriteAllText(Path.Combine(folderPath, fileName), JsonSerializer.Serialize(content));
    }

    public void Delete(string folderPath, string fileName)
    {
        string path = Path.Combine(folderPath, fileName);
        if (File.Exists(path))
            File.Delete(path);
    }
}
