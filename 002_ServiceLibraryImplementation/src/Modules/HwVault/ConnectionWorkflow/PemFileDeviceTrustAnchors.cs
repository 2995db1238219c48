using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Auth.Trust;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow
{
    // ZALNELIO.SDK.Client's trust model: the caller must supply the trusted root. IHwVaultTrustAnchors is
    // the extension point.
    //
    // This provider supplies the root certificate from a PEM file in the service's data folder; the path can be set with the
    // HIDEZ_ZALNELIO_TRUSTED_ROOT_PEM environment variable. Without a root available we return null and log the
    // reason.
    internal sealed class PemFileDeviceTrustAnchors : IHwVaultTrustAnchors
    {
        private static readonly string DefaultPemPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolriRio", "ca_cert.pem");
        private const string PathEnvVar = "HIDEZ_ZALNELIO_TRUSTED_ROOT_PEM";

        private readonly ILogger<PemFileDeviceTrustAnchors> _logger;
        private X509Certificate2 _root;

        public PemFileDeviceTrustAnchors(ILogger<PemFileDeviceTrustAnchors> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task<X509Certificate2> GetTrustedRootAsync()
        {
            // Lazy load + cache; while no root could be loaded, each call tries again.
            return Task.FromResult(_root ?? (_root = LoadRootOrNull()));
        }

        private X509Certificate2 LoadRootOrNull()
        {
            string path = Environment.GetEnvironmentVariable(PathEnvVar);
            // An unset, empty or whitespace-only variable falls back to the default path, so a
            // blank override never points at a non-existent file.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = DefaultPemPath;
            }

            // A missing file is logged and reported as null rather than thrown, so the caller sees
            // "no root" and the next call checks the file again.
            if (!File.Exists(path))
            {
                _logger.LogError("ZALNELIO trust: PEM not found at {PemPath}. Set {EnvVar} or place the file.", path, PathEnvVar);
                return null;
            }

            try
            {
                // Only CryptographicException is turned into null below; any other exception from
                // reading the file reaches the caller of GetTrustedRootAsync.
                var root = new X509Certificate2(path);
                // The subject is logged so the loaded root can be matched against the expected
                // one.
                _logger.LogInformation("ZALNELIO trust: loaded root {Subject} from {PemPath}.", root.Subject, path);
                return root;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                _logger.LogError(ex, "ZALNELIO trust: could not load PEM at {PemPath}.", path);
                return null;
            }
        }
    }
}
