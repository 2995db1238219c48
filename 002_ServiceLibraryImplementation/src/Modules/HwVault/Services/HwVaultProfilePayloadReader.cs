/*
 * Turns a task's Data JSON into a profile payload and keeps the result per task instance, so each
 * task is parsed once. ConditionalWeakTable matches tasks by reference and does not keep them
 * alive. A cached entry goes away once its task is collected.
 */
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal sealed class HwVaultProfilePayloadReader
{
    private readonly ILogger<HwVaultProfilePayloadReader> _log;

    // The concurrently-safe cache: the first caller builds the value, later callers share it.
    // The null a malformed task carries is cached too, so it is not parsed again.
    private readonly ConditionalWeakTable<HardwareVaultTaskResponse, Lazy<HardwareVaultProfilePayload?>> _payloads = new();

    public HwVaultProfilePayloadReader(ILogger<HwVaultProfilePayloadReader> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public HardwareVaultProfilePayload? Read(HardwareVaultTaskResponse task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // If two threads race, GetValue stores only one Lazy and returns that same instance to
        // both. The losing factory's Lazy is never evaluated, so Parse runs once per task.
        return _payloads.GetValue(task, t => new Lazy<HardwareVaultProfilePayload?>(() => Parse(t))).Value;
    }

    private HardwareVaultProfilePayload? Parse(HardwareVaultTaskResponse task)
    {
        // Missing or whitespace-only Data gives null without a warning.
        if (string.IsNullOrWhiteSpace(task.Data))
        {
            return null;
        }

        try
        {
            // JSON that is the literal null deserializes to null. It is logged separately from
            // JSON that fails to parse.
            var payload = JsonSerializer.Deserialize<HardwareVaultProfilePayload>(task.Data);
            if (payload is null)
            {
                _log.LogWarning("Task {TaskId} ({Type}) carries a null profile", task.Id, task.Type);
            }
            return payload;
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Task {TaskId} ({Type}) carries an unreadable profile", task.Id, task.Type);
            return null;
        }
    }
}
