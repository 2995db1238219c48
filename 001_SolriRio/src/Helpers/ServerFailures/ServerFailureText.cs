namespace SolriRio.Helpers.ServerFailures;

/// <summary>A server failure as shown: localized title (none for a warning), description and severity.</summary>
public sealed record ServerFailureText(string? Title, string Description, ServerFailureSeverity Severity);
