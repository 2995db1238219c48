/*
 * Hands out hardware-vault connections by delegating to the SDK's dongle connection factory in
 * relay mode. It gives that factory a delegate that reads the host's current dongle session.
 */
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Connection.Dongle;
using ZALNELIO.SDK.Client.Exceptions;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// The SDK's dongle transport, over the one shared session.
    /// </summary>
    internal sealed class DongleConnectionFactory : IHwVaultConnectionFactory
    {
        private readonly DongleHwVaultConnectionFactory _inner;

        public DongleConnectionFactory(IDongleSessionHost host, ILoggerFactory loggerFactory)
        {
            ArgumentNullException.ThrowIfNull(host);

            // The lambda reads host.Session each time it runs instead of fixing one session at
            // construction. With no session open, it throws HwVaultDisconnectedException, so the
            // gap surfaces as a disconnect.
            _inner = new DongleHwVaultConnectionFactory(
                loggerFactory,
                () => host.Session ?? throw new HwVaultDisconnectedException("No ranging dongle session is open."),
                DongleConnectMode.Relay);
        }

        public IHwVaultConnection CreateConnection() => _inner.CreateConnection();
    }
}
