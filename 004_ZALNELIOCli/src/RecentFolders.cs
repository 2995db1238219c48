using System.Text.Json;

namespace ZALNELIO.Cli;

/// <summary>
/// The folders <c>log --output</c> was last asked to write into, most recent first.
///
/// Held to a list rather than one folder because a USB key, a share and a project folder can all
/// be the answer somewhere. Shown only while a folder still exists.
///
/// One line of JSON under %LOCALAPPDATA%\Valvavan\zalnelio — never the device, never anything about the
/// device, so forgetting it costs nothing it did not already know.
/// </summary>
internal sealed class RecentFolders
{
    /// <summary>
    /// At most this many folders are kept, both when loading and after each Remember.
    /// </summary>
    public const int Capacity = 5;

    private readonly string _path;
    private readonly List<string> _folders;

    /// <param name="path">Where the list lives, or null for the per-user one. Exists for the test.</param>
    public RecentFolders(string? path = null)
    {
        _path = path ?? DefaultPath();
        _folders = Load(_path);
    }

    /// <summary>
    /// The per-user file in LocalApplicationData; its folder is created only on the first Remember.
    /// </summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvavan", "zalnelio", "log-folders.json");

    /// <summary>
    /// The recorded folders that are still there, most recent first.
    ///
    /// Checked on each call rather than at construction: a stick is plugged in and a share
    /// mounted while the program is running.
    /// </summary>
    public IReadOnlyList<string> Existing()
        => _folders.Where(Directory.Exists).ToList();

    /// <summary>
    /// Records <paramref name="folder"/>, moving an already-listed one to the front.
    ///
    /// Written back best-effort: a read-only profile loses the memory, not the export behind it.
    /// </summary>
    public void Remember(string folder)
    {
        // Stored in the full, trimmed form, so dedupe and lookup compare like with like.
        string full = Normalise(folder);
        // Matching ignores case, so "C:\Logs" and "c:\logs" count as one entry and the newest
        // spelling is kept.
        _folders.RemoveAll(f => Same(f, full));
        _folders.Insert(0, full);
        if (_folders.Count > Capacity)
            _folders.RemoveRange(Capacity, _folders.Count - Capacity);

        // Only IO and access errors are swallowed; the list in memory stays updated for the rest
        // of the run.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_folders, JsonOutput.Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Normalises both sides, so relative and absolute forms of one folder compare equal;
    /// GetFullPath throws on a path it cannot make full.
    /// </summary>
    public static bool Same(string a, string b)
        => string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>`C:\work\logs\` and `C:\work\logs` are the same folder, and would otherwise list twice.</summary>
    private static string Normalise(string folder)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private static List<string> Load(string path)
    {
        try
        {
            // A missing file is an empty list, not an error.
            if (!File.Exists(path))
                return [];
            // Only non-empty, fully qualified paths are kept.
            return (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [])
                .Where(f => f is { Length: > 0 } && !f.Contains('\0') && Path.IsPathFullyQualified(f))
                .Select(f => f)
                .Take(Capacity)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file starts the list empty; the next Remember overwrites
            // it.
            return [];
        }
    }
}
