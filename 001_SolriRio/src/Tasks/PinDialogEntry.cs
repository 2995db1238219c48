namespace SolriRio.Tasks;

/// <summary>
/// One confirmed entry of the PIN dialog: the PIN typed (the new PIN in the set and change modes)
/// and, in the modes that ask for it, the current PIN; otherwise CurrentPin is null.
/// </summary>
internal sealed record PinDialogEntry(string Pin, string? CurrentPin);
