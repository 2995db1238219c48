/*
 * Supplies devices that talk over TCP to a TPM simulator at a host and port fixed at construction.
 */
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Security.Tpm
{
    internal class VirtualTpmDeviceFactory : ITpmDeviceFactory
    {
        readonly string _simulatorName;
        readonly int _simulatorPort;

        public VirtualTpmDeviceFactory(string simulatorName = "127.0.0.1", int simulatorPort = 2321)
        {
            _simulatorName = simulatorName;
            _simulatorPort = simulatorPort;
        }

        public Tpm2Device GetTpmDevice()
        {
            // Each call returns a new, unconnected device; Tpm2Session.Connect connects it and,
            // seeing a TCP device, power-cycles and starts it.
            return new TcpTpmDevice(_simulatorName, _simulatorPort);

        }
    }
}
