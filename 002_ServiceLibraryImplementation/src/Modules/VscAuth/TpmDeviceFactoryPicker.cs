/*
 * Implements ITpmDeviceFactory by handing each GetTpmDevice call to either a simulator factory or
 * the hardware TpmDeviceFactory. The choice depends on TpmSettings.
 */
using SolriRio.Common.Settings;
using ServiceLibrary.Implementation.Security.Tpm;
using ServiceLibrary.Implementation.Settings;
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class TpmDeviceFactoryPicker : ITpmDeviceFactory
    {
        private readonly ISettingsManager<TpmSettings> _tpmSettingsManager;

        public TpmDeviceFactoryPicker(ISettingsManager<TpmSettings> tpmSettingsManager)
        {
            _tpmSettingsManager = tpmSettingsManager;
        }

        public Tpm2Device GetTpmDevice()
        {
            return PickFactory().GetTpmDevice();
        }

        private ITpmDeviceFactory PickFactory()
        {
            // The settings are read again on every call, so a changed UseSimulator value, name or
            // port applies to the next device requested.
            if (_tpmSettingsManager.Settings.UseSimulator)
                return new VirtualTpmDeviceFactory(
                    _tpmSettingsManager.Settings.SimulatorName,
                    _tpmSettingsManager.Settings.SimulatorPort);
            else
                return new TpmDeviceFactory();
        }
    }
}
