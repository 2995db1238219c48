/*
 * Shows the password account dialog and closes it early when the service connection drops or when
 * the hardware vault device it was opened for goes away. ShowAsync stores the first device's id
 * and a cancellation source in fields, and the pub-sub and device-collection handlers use them to
 * cancel. Cancelling hides the dialog through the dispatcher queue. Both fields hold state for one
 * open dialog at a time and are cleared when it closes, so events that arrive with no dialog open
 * do nothing.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace SolriRio.Modules.DialogFactory
{
    internal sealed class PasswordAccountDialogPresenter : IPasswordAccountDialogPresenter
    {
        private readonly IServiceHwVaultsManager _serviceHwVaultsManager;
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private System.Threading.CancellationTokenSource? _cts;
        private string? _hwVaultId;

        public PasswordAccountDialogPresenter(IServiceHwVaultsManager serviceHwVaultsManager,
                                              IPubSubPipeClient pubSubPipeClient)
        {
            _serviceHwVaultsManager = serviceHwVaultsManager;
            _pubSubPipeClient = pubSubPipeClient;

            _pubSubPipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(OnServiceChanged);
            _serviceHwVaultsManager.DevicesCollectionChanged += OnDevicesChanged;
        }

        public async Task<ContentDialogResult> ShowAsync(IPasswordAccountDialogAccessor accessor)
        {
            // The accessor must be the dialog itself; any other implementation throws.
            if (accessor is not ContentDialog dialog)
                throw new InvalidOperationException("Password account dialog must be a WinUI ContentDialog.");

            // Snapshot the device binding before opening the dialog.
            _hwVaultId = _serviceHwVaultsManager.Devices.FirstOrDefault()?.DeviceId;

            var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            using var cts = new System.Threading.CancellationTokenSource();
            _cts = cts;
            // Cancel can be raised from the event handlers on whatever thread raises them, so Hide
            // is queued on the dispatcher that was captured on the calling thread.
            cts.Token.Register(() => dispatcherQueue.TryEnqueue(dialog.Hide));

            try
            {
                return await dialog.ShowAsync();
            }
            finally
            {
                // The field is cleared before the using statement disposes the source, so later
                // events find null rather than the disposed source.
                _cts = null;
                _hwVaultId = null;
            }
        }

        private Task OnServiceChanged(ConnectionServiceChangedMessage msg)
        {
            if (!msg.IsConnected)
            {
                TryCancelDialog();
            }

            return Task.CompletedTask;
        }

        private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsOwningDeviceRemoved(e))
            {
                TryCancelDialog();
            }
        }

        private bool IsOwningDeviceRemoved(NotifyCollectionChangedEventArgs e)
        {
            // A Reset counts as a removal even when no device id was recorded; otherwise the
            // recorded id must appear, compared case-insensitively, among the removed devices.
            return e.Action == NotifyCollectionChangedAction.Reset
                || (_hwVaultId != null && e.OldItems is not null &&
                    e.OldItems.OfType<HwVaultDeviceDto>()
                     .Any(d => string.Equals(d.DeviceId, _hwVaultId, StringComparison.OrdinalIgnoreCase)));
        }

        private void TryCancelDialog()
        {
            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The dialog can close and dispose its CTS while another owning device event is
                // in flight; that race no longer owns an open dialog.
            }
        }
    }
}
