using SolriRio.Common.Settings;
using System;

namespace ServiceLibrary.Implementation.Settings
{
    [Serializable]
    internal class TpmSettings : BaseSettings
    {
        [Setting]
        public bool UseSimulator { get; set; }
        [Setting]
        public string SimulatorName { get; set; } = default!;
        [Setting]
        public int SimulatorPort { get; set; }

        public TpmSettings()
        {
            UseSimulator = false;
            SimulatorName = "127.0.0.1";
            SimulatorPort = 2321;
        }

        public TpmSettings(TpmSettings copy)
        {
            if (copy == null)
            {
                UseSimulator = false;
                SimulatorName = "127.0.0.1";
                SimulatorPort = 2321;
                return;
            }

            UseSimulator = copy.UseSimulator;
            // Strings are immutable, so sharing the reference still keeps the copy independent.
            SimulatorName = copy.SimulatorName;
            SimulatorPort = copy.SimulatorPort;
        }

        public override object Clone()
        {
            return new TpmSettings(this);
        }
    }
}
