using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Composition root for the HW Vault module. Owns the lifetime of the connection orchestrator
/// and exposes a single async disposal surface.
/// </summary>
internal sealed class HwVaultModule : IAsyncDisposable
{
    private readonly HwVaultConnectionOrchestrator _orchestrator;

    public HwVaultModule(HwVaultConnectionOrchestrator orchestrator)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        // Initializing in the constructor means the orchestrator is live as soon as the module is
        // resolved.
        _orchestrator.Initialize();
    }

    public ValueTask DisposeAsync()
    {
        // Disposal is delegated entirely; the module holds no other resource.
        return _orchestrator.DisposeAsync();
    }
}
