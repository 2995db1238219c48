namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// One answer to "submit the credential now" per arrival, across every path that
/// can submit it: the proximity handler's own new-generation pass, its grace
/// window, and the workstation's follow-up clause when it adopts a session that
/// arrived while it was mid-call.
///
/// <para>
/// Exactly one path may start a submission per proximity session — the first to
/// <see cref="ClaimAsync"/> runs it and holds the claim until it finishes, so any
/// path that loses the race returns having done nothing. That is what keeps one
/// user-presence gesture from typing the estate password twice, and what lets the
/// logon waits stay as long as submitting took (a concurrent submission would
/// otherwise get the other one's outcome).
/// </para>
///
/// <para>
/// Session-scoped: "once per session" — one answer per arrival of the vault at
/// this workstation.
/// </para>
/// </summary>
interface IHwVaultLogonGate
{
    /// <summary>True for exactly one caller until <see cref="Answered"/> — the one allowed to submit the credential now.</summary>
    Task<bool> ClaimAsync();

    /// <summary>Releases the claim, recording <paramref name="accepted"/> for any later call for the same arrival.</summary>
    void Answered(bool accepted);
}
