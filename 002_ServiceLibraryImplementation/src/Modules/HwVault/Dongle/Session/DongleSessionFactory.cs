/*
 * Creates a new DongleSession for the given port name on each Create call, passing every session
 * the one logger injected at construction.
 */
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

/// <summary>Composition-root factory for the ZALNELIO dongle session.</summary>
internal sealed class DongleSessionFactory : IDongleSessionFactory
{
    private readonly ILogger<DongleSession> _logger;

    public DongleSessionFactory(ILogger<DongleSession> logger)
    {
        _logger = logger;
    }

    public DongleSession Create(string portName)
    {
        return new DongleSession(portName, _logger);
    }
}
