using System;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Summary signal the connection orchestrator gives its owner once the credential workflow has ended
/// and its run reservation is gone.
/// </summary>
internal sealed class HwVaultWorkflowCompletedEventArgs : EventArgs
{
    /// <param name="windowsDeviceId">The device whose workflow has ended.</param>
    /// <param name="isSuccess"><c>true</c> when the workflow succeeded; otherwise <c>false</c>.</param>
    /// <param name="isStatusRejected">
    /// <c>true</c> when the workflow ended because its status report was rejected by the server;
    /// <c>false</c> for every other outcome.
    /// </param>
    public HwVaultWorkflowCompletedEventArgs(string windowsDeviceId, bool isSuccess, bool isStatusRejected = false)
    {
        // The id is stored as given; this type never checks it for null or empty, so consumers
        // should not rely on it being set.
        WindowsDeviceId = windowsDeviceId;
        IsSuccess = isSuccess;
        // Defaults to false, so callers that report a plain success or failure need not pass it.
        IsStatusRejected = isStatusRejected;
    }

    public string WindowsDeviceId { get; }
    public bool IsSuccess { get; }
    public bool IsStatusRejected { get; }
}
