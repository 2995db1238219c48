/*
 * Reads a workstation id from the registry key it is given, creating and storing a new GUID on
 * first use. Any registry error is logged and an empty string is returned.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SolriRio.Common.Workstation
{
    public class WorkstationIdProvider : IWorkstationIdProvider
    {
        private readonly RegistryKey _rootKey;
        private readonly ILogger<WorkstationIdProvider> _log;

        public WorkstationIdProvider(RegistryKey rootKey, ILogger<WorkstationIdProvider> log)
        {
            _rootKey = rootKey;
            _log = log;
        }

        public string LoadWorkstationId()
        {
            try
            {
                var id = _rootKey.GetValue("id") as string;

                // A missing value, or one that is not a string, gets a new GUID that overwrites
                // it.
                if (id == null)
                {
                    id = Guid.NewGuid().ToString();
                    _rootKey.SetValue("id", id, RegistryValueKind.String);
                }

                return id;
            }
            catch(Exception ex)
            {
                _log.LogError(ex, $"Exception when loading workstationId");
            }

            // Reached only after an exception, such as a read-only key failing SetValue.
            return string.Empty;
        }
    }
}
