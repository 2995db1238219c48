using System;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// A device's credential-workflow run reservation changed: a run was admitted or reserved
/// (<see cref="IsRunning"/> <c>true</c>) or ended (<c>false</c>).
/// </summary>
internal sealed class HwVaultWorkflowRunStateEventArgs : EventArgs
{
    /// <param name="windowsDeviceId">The device whose run state changed.</param>
    /// <param name="isRunning"><c>true</c> when a run is now admitted; <c>false</c> when it has ended.</param>
    public HwVaultWorkflowRunStateEventArgs(string windowsDeviceId, bool isRunning)
    {
        // No validation is done here; a null id reaches subscribers unchanged.
        WindowsDeviceId = windowsDeviceId;
        // A false value marks the end of a run, not a refusal to admit one.
        IsRunning = isRunning;
    }

    public string WindowsDeviceId { get; }
    public bool IsRunning { get; }
}
