/*
 * Persists audit events as one file per event in a directory, with each file named by its EventId
 * and written through an IFileSerializer. Save writes a file, replacing an earlier event with the
 * same id. ReadAll loads every file it can read, and Delete removes one file by id. All three
 * methods hold _lock, so calls on the same instance never overlap.
 */
using SolriRio.Common.Audit;
using SolriRio.Common.IO;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.Audit;

public sealed class EventStore : IEventStore
{
    private readonly string _eventsDirectoryPath;
    private readonly IFileSerializer _fileSerializer;
    private readonly ILogger<EventStore> _logger;
    private readonly object _lock = new();

    public EventStore(string eventsDirectoryPath, IFileSerializer fileSerializer, ILogger<EventStore> logger)
    {
        _eventsDirectoryPath = eventsDirectoryPath;
        _fileSerializer = fileSerializer;
        _logger = logger;
    }

    public void Save(WorkstationEventRequest workstationEvent)
    {
        ArgumentNullException.ThrowIfNull(workstationEvent);

        if (string.IsNullOrEmpty(workstationEvent.EventId))
            throw new ArgumentException("Event must have a non-empty EventId.", nameof(workstationEvent));

        lock (_lock)
        {
            // The directory is created on each save, so it may not exist until the first event is
            // stored; ReadAll treats a missing directory as empty.
            Directory.CreateDirectory(_eventsDirectoryPath);
            _fileSerializer.Serialize(GetFilePath(workstationEvent.EventId), workstationEvent);
        }
    }

    public IReadOnlyCollection<WorkstationEventRequest> ReadAll()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_eventsDirectoryPath))
                return [];

            var events = new List<WorkstationEventRequest>();
            var filePaths = Directory.EnumerateFiles(_eventsDirectoryPath);

            foreach (string filePath in filePaths)
            {
                // A file that is corrupt or cannot be read is logged and skipped, so it does not
                // block the rest of the events. The skipped file stays on disk.
                try
                {
                    var ev = _fileSerializer.Deserialize<WorkstationEventRequest>(filePath);
                    if (ev is not null)
                        events.Add(ev);
                    else
                        _logger.LogWarning("Skipping audit event file '{FilePath}': deserialized to null.", filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Skipping unreadable audit event file '{FilePath}'.", filePath);
                }
            }

            return events;
        }
    }

    public void Delete(string eventId)
    {
        if (string.IsNullOrEmpty(eventId))
            return;

        lock (_lock)
        {
            var filePath = GetFilePath(eventId);
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete audit event file for id '{EventId}'.", eventId);
            }
        }
    }

    /// <summary>
    /// The file name is the EventId itself, which lets Delete find an event without reading any
    /// file.
    /// </summary>
    private string GetFilePath(string eventId) => Path.Combine(_eventsDirectoryPath, eventId);
}
